/*
 * Runs one AI blob in the online game, either as its author on this client or as a copy that
 * follows positions from the network. Each physics step turns moveDir and jumping into a Rigidbody
 * velocity, using the surface normal that the AttractionFinder search keeps up to date for
 * climbing and jumps. The author also eats overlapping goo, players and smaller AIs, takes fall
 * damage and sends its state every half second. Spawn, LossMass and Kill only change mass and
 * raise hasMass; the next Update applies the new size and, below 0.1, plays the death sound and
 * respawns.
 */
using UnityEngine;
using System.Collections;
namespace GooOnline
{
public class OnlineAI : SlimeRenderable
{

    public Rigidbody body;

    public MeshRenderer shadowMeshObj;

    public LayerMask attractionLayerMask;

    public LayerMask gooLayerMask;

    public AudioSource fxJump;

    public AudioSource fxConsume;

    public AudioSource fxDie;

    public string username;

    public int id;

    public bool isAuthor;

    public bool jumping;

    public bool newNetBodyState;

    public Vector3 netPos;

    public bool hasMass;

    /// <summary>
    /// Set by Spawn on the author only; Update then moves the blob to a spawn point once and clears
    /// it.
    /// </summary>
    private bool hasSpawn;

    public float movementSpeed = 1f;
    public float wallclimbSpeed = 1f;

    public float attractionDistanceScale = 10f;

    public float attractionDistance = 0.5f;

    public float jumpStrength = 1f;

    public float mass = 0.1f;

    public Vector2 moveDir = Vector2.zero;

    /// <summary>
    /// Its Search coroutine is started in init and OnCollisionStay feeds it contacts; its
    /// hasClosest and normal steer FixedUpdate.
    /// </summary>
    AttractionFinder attractionFinder = new AttractionFinder();

    /// <summary>
    /// Remembers that a jump is under way, so the jump sound plays once per press rather than on
    /// every physics step.
    /// </summary>
    private bool cjumping;

    protected override void init()
    {
        base.init();
        UpdateMass();
        // Any hue and saturation, but value is kept between 0.95 and 1, so the blob is near full
        // brightness.
        color = Random.ColorHSV(
            0f,
            1f,
            0f,
            1f,
            0.95f,
            1f
        );
        UpdateColor();
        attractionFinder.searchLayerMask = attractionLayerMask;
        attractionFinder.ttransform = mtransform;
        // With the defaults this is 0.5 / 10 = 0.05.
        attractionFinder.searchRadius = this.attractionDistance / attractionDistanceScale;
        StartCoroutine(attractionFinder.Search());
    }

    public void StartNetUpdater()
    {
        // isAuthor is read only here, so it must be set before this call or no state is ever sent.
        if(isAuthor) StartCoroutine(netStateUpdater());
    }

    void Update()
    {
        if (hasMass)
        {
            // Below 0.1 counts as death, which covers the 0 that Kill sets and any negative mass
            // left by LossMass.
            if (mass < .1f)
            {
                if (GameMenu.gameMenu.sound)
                {
                    fxDie.Play();
                }
                Spawn();
            }
            UpdateMass();
            // This also clears the flag that Spawn just raised; UpdateMass above has already
            // applied the reset mass of 0.1.
            hasMass = false;
        }
        if (hasSpawn)
        {
            // Checked after the mass block, so a death and its move to a new spawn point happen in
            // the same frame.
            mtransform.position = Game.game.FindSpawnPoint();
            hasSpawn = false;
        }
        if (isAuthor)
        {
            // The radius mass * 0.5 is the same as the sourceRadius set in UpdateMass.
            var colliders = Physics.OverlapSphere(mtransform.position, mass * .5f, gooLayerMask);
            // The blob's own collider is among the hits; of the others, the first that can be eaten
            // is eaten.
            foreach (var hit in colliders)
            {
                if (hit.gameObject == gameObject) continue;
                GooDrop dgoo;
                float smass = 0;
                bool isHit = false;
                if ((dgoo = hit.GetComponent<GooDrop>()) != null)
                {
                    // The consume is sent to the server before the drop is removed locally by its
                    // id.
                    Client.client.Send(ClientAIConsumePacket.Construct(id, dgoo.id, -1, -1));
                    smass = dgoo.mass;
                    Game.game.UnloadOnlineGooDrop(dgoo.id);
                }
                else
                {
                    var player = hit.GetComponent<OnlinePlayer>();
                    if (player != null)
                    {
                        // A tie in mass means nothing is eaten, and the next hit is looked at.
                        if (player.mass >= mass) continue;
                        Client.client.Send(ClientAIConsumePacket.Construct(id, -1, player.id, -1));
                        smass = player.mass;
                        player.Kill();
                    }
                    else
                    {
                        var oai = hit.GetComponent<OnlineAI>();
                        if (oai != null)
                        {
                            if (oai.mass >= mass) continue;
                            Client.client.Send(ClientAIConsumePacket.Construct(id, -1, -1, oai.id));
                            smass = oai.mass;
                            oai.Kill();
                        }
                        else
                        {
                            // A collider with none of the three components is treated as the local
                            // player, and only when that player still has at least 0.1 mass.
                            if (Player.player.mass >= .1f)
                            {
                                if (Player.player.mass >= mass) continue;
                                // The local player goes out as type 0 with the id from
                                // Client.client.GetID(), the same slot an OnlinePlayer uses.
                                Client.client.Send(ClientAIConsumePacket.Construct(id, -1, Client.client.GetID(), -1));
                                smass = Player.player.mass;
                                Player.player.LossMass(smass);
                            }
                        }
                    }
                }
                if (!isHit)
                {
                    // The eaten mass is added and applied straight away instead of going through
                    // hasMass.
                    mass += smass;
                    UpdateMass();
                    if (GameMenu.gameMenu.sound)
                    {
                        fxConsume.Play();
                    }
                    break;
                }
            }
        }
    }

    void FixedUpdate()
    {
        if (newNetBodyState)
        {
            // A received state snaps only non-author copies to netPos, while the author just
            // clears the flag; either way no velocity is set this step.
            if(!isAuthor)mtransform.position = netPos;
            newNetBodyState = false;
            return;
        }
        Vector3 velocity = new Vector3();
        velocity.y = 0;
        velocity.x = moveDir.x * movementSpeed;
        velocity.z = moveDir.y * movementSpeed;
        // With a surface held, the body's vertical speed is replaced entirely by the climb term
        // below.
        if (attractionFinder.hasClosest)
        {
            // Climb speed scales with how vertical the surface is. On a floor (normal.y = 1) there
            // is no climb; on a wall (normal.y = 0) the climb runs at the full wallclimbSpeed. The
            // blob's own move direction steers it: heading into the surface climbs, away slides down.
            velocity.y = ((1f - Mathf.Clamp01(attractionFinder.normal.y)) * wallclimbSpeed) * -(moveDir.x * attractionFinder.normal.x + moveDir.y * attractionFinder.normal.z);
            if (jumping)
            {
                // Example: on a floor with normal (0,1,0) and jumpStrength 1 this adds 1 upward;
                // on a wall with normal (1,0,0) it pushes 1 straight off the wall.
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
                // cjumping is reset only here, while a surface is held.
                if (cjumping) cjumping = false;
            }
            body.velocity = velocity;
            // The inherited velocity field gets only the unit direction.
            this.velocity = velocity.normalized;
        }
        else
        {
            // Without a surface the body keeps its current vertical speed from physics, while
            // moveDir still sets the horizontal speed.
            Vector3 nvelocity = new Vector3(velocity.x, body.velocity.y, velocity.z);
            body.velocity = nvelocity;
            this.velocity = nvelocity.normalized;
        }
    }

    public void OnCollisionEnter(Collision c)
    {
        if (isAuthor && (1 << c.gameObject.layer & attractionLayerMask.value) != 0)
        {
            // Example: a blob of mass 1 hitting at 6 loses (6 - 4) * 0.1 * 1 = 0.2; at 4 or slower
            // the loss is zero or negative. A blob of mass 0.1 needs an impact above 8 to pass the
            // 0.04 cutoff.
            float loss = (Mathf.Abs(c.relativeVelocity.y) - 4f) * .1f * mass;
            if (loss > .04f)
            {
                // The server gets the same loss that was applied locally.
                LossMass(loss);
                Client.client.Send(ClientAIFallPacket.Construct(id, loss));                
            }
        }
    }


    public void OnCollisionStay(Collision c)
    {
        if ((1 << c.gameObject.layer & attractionLayerMask.value) != 0)
        {
            // Only the first contact point and its normal are used.
            attractionFinder.UpdateClosest(c.contacts[0].point, c.contacts[0].normal, 0);
        }
    }

    public void UpdateMass()
    {
        attractionFinder.sourceRadius = mass * .5f;
        // Scale equals mass, so a fresh blob of 0.1 is one tenth of the model's size.
        mtransform.localScale = Vector3.one * mass;
    }

    public void UpdateColor()
    {
        meshObj.material.SetColor("_MainColor", color);
        // Each call also sets a new random angle on the mesh's y rotation.
        meshObj.transform.localRotation = Quaternion.Euler(new Vector3(270f,Random.Range(0f,360f), 0f));
        // The shadow uses the same color at half alpha.
        shadowMeshObj.material.SetColor("_MainColor", new Color(color.r, color.g, color.b, 0.5f));
    }

    public void Spawn()
    {
        mass = .1f;
        hasMass = true;
        // Only the author moves to a spawn point; a remote copy gets its position from netPos.
        if(isAuthor)hasSpawn = true;
    }

    public void LossMass(float smass)
    {
        // There is no lower bound here; Update treats anything below 0.1 as death.
        mass -= smass;
        hasMass = true;
    }

    public void Kill()
    {
        // Zero is below the 0.1 threshold, so the next Update runs the death and respawn path.
        mass = 0f;
        hasMass = true;
    }

    IEnumerator netStateUpdater()
    {
        while (true)
        {
            var pos = mtransform.position;
            // Both directions come from Game and are sent as they are, along with the position.
            var attract = Game.game.GetDirectionToMassSmallerThan(this);
            var repuls = Game.game.GetDirectionToMassBiggerThan(this);
            // The last argument is the surface normal's y, or 0 when no surface is held; Construct
            // writes it right after the position.
            Client.client.Send(
                ClientAIStatePacket.Construct(
                    id,
                    pos.x,
                    pos.y,
                    pos.z,
                    attract.x,
                    attract.y,
                    attract.z,
                    repuls.x,
                    repuls.y,
                    repuls.z,
                    attractionFinder.hasClosest ? attractionFinder.normal.y : 0f
                )
            );
            // Loops until Unity stops the coroutine, sending one state every half second.
            yield return new WaitForSeconds(.5f);
        }
    }
}
}
