/*
 * Shows another player on this client, moving it from the movement input and positions that arrive
 * from the network. When newNetBodyState is set, the next physics step copies netVelocity and
 * netPos onto the body. Otherwise moveDir and jumping drive it with the same surface climbing and
 * jump rules as OnlineAI. Mass changes are flagged through hasMass and applied in Update, and a
 * mass under 0.1 deactivates the GameObject instead of respawning it.
 */
using UnityEngine;
using UnityEngine.UI;
namespace GooOnline
{
    public class OnlinePlayer : SlimeRenderable
    {

        public Rigidbody body;

        public MeshRenderer shadowMeshObj;

        public LayerMask attractionLayerMask;

        public AudioSource fxJump;

        public AudioSource fxDie;

        public string username;

        public int id;

        public bool jumping;

        public bool newNetBodyState;

        public Vector3 netVelocity;

        public Vector3 netPos;

        /// <summary>
        /// Raised by Spawn, LossMass and Kill; Update applies the new scale and clears it.
        /// </summary>
        public bool hasMass;

        public float movementSpeed = 1f;
        public float wallclimbSpeed = 1f;

        public float attractionDistanceScale = 10f;

        public float attractionDistance = 0.5f;

        public float jumpStrength = 1f;

        public float mass = 0.1f;

        public Vector2 moveDir = Vector2.zero;

        AttractionFinder attractionFinder = new AttractionFinder();

        private bool cjumping;

        protected override void init()
        {
            base.init();
            UpdateMass();
            // No random color is picked here, so UpdateColor uses whatever the color field already
            // holds.
            UpdateColor();
            attractionFinder.searchLayerMask = attractionLayerMask;
            attractionFinder.ttransform = mtransform;
            // With the defaults this is 0.5 / 10 = 0.05.
            attractionFinder.searchRadius = this.attractionDistance / attractionDistanceScale;
            StartCoroutine(attractionFinder.Search());
        }

        void Update()
        {
            if (hasMass)
            {
                if (mass < .1f)
                {
                    if (GameMenu.gameMenu.sound)
                    {
                        fxDie.Play();
                    }
                    // Deactivating stops Update and FixedUpdate on this object until it is
                    // activated again.
                    this.gameObject.SetActive(false);
                }
                UpdateMass();
                hasMass = false;
            }
        }

        void FixedUpdate()
        {
            if (newNetBodyState)
            {
                // Both velocity and position are overwritten, and input-driven motion is skipped
                // for this step.
                body.velocity = netVelocity;
                mtransform.position = netPos;
                newNetBodyState = false;
                return;
            }
            Vector3 velocity = new Vector3();
            velocity.y = 0;
            velocity.x = moveDir.x * movementSpeed;
            velocity.z = moveDir.y * movementSpeed;
            if (attractionFinder.hasClosest)
            {
                // The climb speed follows surface steepness and the received moveDir, the same as
                // in OnlineAI.
                velocity.y = ((1f - Mathf.Clamp01(attractionFinder.normal.y)) * wallclimbSpeed) * -(moveDir.x * attractionFinder.normal.x + moveDir.y * attractionFinder.normal.z);
                if (jumping)
                {
                    velocity += (jumpStrength * attractionFinder.normal);
                    if (!cjumping)
                    {
                        cjumping = true;
                        if (GameMenu.gameMenu.sound)
                        {
                            fxJump.Play();
                        }
                    }
                }
                else
                {
                    if (cjumping) cjumping = false;
                }
                body.velocity = velocity;
                this.velocity = velocity.normalized;
            }
            else
            {
                // Off any surface, the body keeps its own vertical speed.
                Vector3 nvelocity = new Vector3(velocity.x, body.velocity.y, velocity.z);
                body.velocity = nvelocity;
                this.velocity = nvelocity.normalized;
            }
        }

        public void OnCollisionStay(Collision c)
        {
            if ((1 << c.gameObject.layer & attractionLayerMask.value) != 0)
            {
                // Only the first contact point and its normal are passed on.
                attractionFinder.UpdateClosest(c.contacts[0].point, c.contacts[0].normal, 0);
            }
        }

        public void UpdateMass()
        {
            attractionFinder.sourceRadius = mass * .5f;
            // Scale equals mass, so a player of mass 0.5 is drawn at half the model's size.
            mtransform.localScale = Vector3.one * mass;
        }

        public void UpdateColor()
        {
            meshObj.material.SetColor("_MainColor", color);
            meshObj.transform.localRotation = Quaternion.Euler(new Vector3(270f, Random.Range(0f, 360f), 0f));
            shadowMeshObj.material.SetColor("_MainColor", new Color(color.r, color.g, color.b, 0.5f));
        }

        public void Spawn()
        {
            // Only the mass is reset; the position is left to network updates.
            mass = .1f;
            hasMass = true;
        }

        public void LossMass(float smass)
        {
            mass -= smass;
            hasMass = true;
        }

        public void Kill()
        {
            // Zero is below the 0.1 threshold, so the next Update deactivates the player.
            mass = 0f;
            hasMass = true;
        }
    }
}
