/*
 * Drives the local blob: camera distance, eating nearby goo, movement physics and network
 * reporting. Update applies mass and spawn changes that LossMass, Respawn and Spawn flag for it,
 * pulls the camera in against walls, eats at most one lighter overlapping object per frame, and
 * sends control packets no more often than every 0.25 s. FixedUpdate turns input into velocity and
 * lets the blob climb when the attraction finder holds a surface. Coroutines started in init send
 * body state every 0.5 s and refresh the nearest player's name every 3 s. Mass below 0.1 counts as
 * dead throughout.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace GooOnline
{
	public class Player : SlimeRenderable
	{
		/// <summary>
		/// Set in Awake so other classes can reach the local blob; it holds whichever Player awoke
		/// last.
		/// </summary>
		public static Player player;
		
		public RectTransform leftJoystick;
		public RectTransform rightJoystick;
		public Canvas uiCanvas;
		public Transform cameraPivot;
		public Transform cameraTransform;
		public Rigidbody body;
		
		public float mouseSensitivity = 1.0f;
		public float movementSpeed = 1.0f;
		public float wallclimbSpeed = 1.0f;
		public float zoomSensitivity = 0.0001f;
		public float attractionDistanceScale = 10f;
		public float attractionDistance = 0.5f;
		public float jumpStrength = 1.0f;
		public float zoom = 0.5f;
		/// <summary>
		/// Serves as the blob's world scale (see UpdateMass) and as the alive test: below 0.1 the
		/// blob is treated as dead.
		/// </summary>
		public float mass = 0.1f;
		public int score;
		/// <summary>
		/// Set by LossMass and Respawn; the next Update runs the death check and UpdateMass once,
		/// then clears it.
		/// </summary>
		public bool hasMass;
		
		public MeshRenderer shadowMeshObj;
		public LayerMask attractionLayerMask;
		public LayerMask gooLayerMask;
		
		public AudioSource fxJump;
		public AudioSource fxConsume;
		public AudioSource fxDie;
		
		private RaycastHit cameraHit;
		private AttractionFinder attractionFinder = new AttractionFinder();
		private bool jumping;
		
		/// <summary>
		/// Seconds since the last control packet; it starts at 10 so the first change is sent
		/// without waiting 0.25 s.
		/// </summary>
		private float netControlUpdateDelay = 10f;
		private bool controlsChanged;
		
		/// <summary>
		/// Last sent world move direction, with world x stored in x and world z stored in y.
		/// </summary>
		private Vector2 moveDir = Vector2.zero;
		
		private bool hasSpawnPos;
		
		void Awake()
		{
			player = this;
		}
		
		/// <summary>
		/// base.init registers with the effect renderer, and UpdateMass sets sourceRadius before
		/// the search starts. searchRadius is 0.5 / 10 = 0.05 with the defaults. AddScore(0) only
		/// writes the initial score text.
		/// </summary>
		protected override void init()
		{
			base.init();
			
			UpdateMass();
			UpdateColor();
			
			attractionFinder.searchLayerMask = attractionLayerMask;
			attractionFinder.ttransform = mtransform;
			attractionFinder.searchRadius = attractionDistance / attractionDistanceScale;
			StartCoroutine(attractionFinder.Search());
			
			StartCoroutine(nearPlayerSearch());
			StartCoroutine(netStateUpdater());
			
			AddScore(0);
		}
		
		void Update()
		{
			if (hasMass) {
				if (mass < 0.1f) {
					if (GameMenu.gameMenu.sound) {
						fxDie.Play();
					}
					GameMenu.gameMenu.DeathScreen(score);
				}
				
				UpdateMass();
				hasMass = false;
			}
			
			if (hasSpawnPos) {
				mtransform.position = Game.game.FindSpawnPoint();
				body.velocity = Vector3.zero;
				hasSpawnPos = false;
			}
			
			// dist is in the camera's local units. Dividing the hit distance by mass converts a
			// world distance back to those units. Example: zoom 0.5 and mass 2 give dist 5 and a
			// ray of 11; a hit at 4 gives (4 - 0.05) / 2 = 1.975.
			float dist = zoom * 10f;
			if (Physics.Raycast(mtransform.position, -cameraTransform.forward, out cameraHit, dist * mass * 1.1f, attractionLayerMask)) {
				dist = Mathf.Max(0f, cameraHit.distance - 0.05f) / mass;
			}
			
			// Below 0.075 the camera sits inside the blob, so the blob is hidden. meshObj is
			// toggled only when image effects are unsupported, because only then does meshObj draw
			// the blob.
			if (dist < 0.075f) {
				if (slimeRendering && !PlayerEffectRenderer.playerEffectRenderer.supported) {
					meshObj.gameObject.SetActive(false);
				}
				slimeRendering = false;
			} else {
				if (!slimeRendering && !PlayerEffectRenderer.playerEffectRenderer.supported) {
					meshObj.gameObject.SetActive(true);
				}
				slimeRendering = true;
			}
			
			cameraTransform.localPosition = new Vector3(0f, 0f, -dist);
			
			// While dead or paused, the camera still follows but input and eating stop.
			if (mass < 0.1f || GameMenu.gameMenu.paused) {
				return;
			}
			
			if (Input.GetAxis("Pause") > 0f) {
				GameMenu.gameMenu.Pause();
				return;
			}
			
			// Changes made within 0.25 s of the last packet are merged into the next packet.
			netControlUpdateDelay += Time.deltaTime;
			if (controlsChanged && netControlUpdateDelay > 0.25f) {
				updateNetControls();
				netControlUpdateDelay = 0f;
				controlsChanged = false;
			}
			
			// The first overlapping collider that can be eaten is eaten each frame. Each is either a
			// drop, an online player or an AI; anything else on the goo layer would have no OnlineAI
			// and fail.
			Collider[] cols = Physics.OverlapSphere(mtransform.position, mass * 0.5f, gooLayerMask);
			foreach (Collider col in cols) {
				GooDrop gd;
				float gmass = 0f;
				bool pd = false;
				byte[] consume = null;
				// The player's own drops set pd and are skipped, so the loop moves on to the next
				// collider.
				if ((gd = col.GetComponent<GooDrop>()) != null) {
					if (gd.isPlayers) {
						pd = true;
					} else {
						consume = ClientConsumeGooPacket.Construct(gd.id, -1, -1);
						gmass = gd.mass;
						Game.game.UnloadOnlineGooDrop(gd.id);
					}
				} else {
					OnlinePlayer op;
					if ((op = col.GetComponent<OnlinePlayer>()) != null) {
						// Only blobs that are strictly lighter can be eaten; others are passed
						// over.
						if (op.mass >= mass)
							continue;
						
						consume = ClientConsumeGooPacket.Construct(-1, op.id, -1);
						gmass = op.mass;
						op.Kill();
					} else {
						OnlineAI oai = col.GetComponent<OnlineAI>();
						
						if (oai.mass >= mass)
							continue;
						
						consume = ClientConsumeGooPacket.Construct(-1, -1, oai.id);
						gmass = oai.mass;
						oai.Kill();
					}
				}
				
				if (!pd) {
					mass += gmass;
					// Sent once the mass is added: the server's mass sync can come back on the
					// receive thread at once, and must not be added to.
					Client.client.Send(consume);
					UpdateMass();
					// Score is the eaten mass times 100, truncated: 0.037 adds 3.
					AddScore((int)(gmass * 100f));
					
					if (GameMenu.gameMenu.sound) {
						fxConsume.Play();
					}
					break;
				}
			}
			
			// eulerAngles returns 0 to 360, so a pitch of 350 becomes -10 before the ±90 clamp.
			Vector3 euler = cameraPivot.localRotation.eulerAngles;
			if (euler.x > 180f) {
				euler.x = -(360f - euler.x);
			}
			euler.x = Mathf.Clamp(euler.x - Input.GetAxis("Look Y") * mouseSensitivity, -90f, 90f);
			euler.y += Input.GetAxis("Look X") * mouseSensitivity;
			cameraPivot.localRotation = Quaternion.Euler(euler);
			
			zoom = Mathf.Clamp01(zoom - Input.GetAxis("Zoom") * zoomSensitivity);
		}
		
		void FixedUpdate()
		{
			if (mass < 0.1f) {
				return;
			}
			
			// Vertical speed is kept so that a paused blob still falls.
			if (GameMenu.gameMenu.paused) {
				body.velocity = new Vector3(0f, body.velocity.y, 0f);
				return;
			}
			
			// Movement is camera-relative and flattened, then normalised so diagonals are no
			// faster; no input gives a zero vector.
			Vector3 direction = cameraPivot.forward
							  * Input.GetAxis("Vertical")
							  + cameraPivot.right
							  * Input.GetAxis("Horizontal");
			
			direction.y = 0f;
			direction.Normalize();
			
			// if the move controls change significantly send updates to the server
			float ddx = direction.x - moveDir.x;
			float ddz = direction.z - moveDir.y;
			if (ddx * ddx + ddz * ddz > 0.05f * 0.05f) {
				moveDir = new Vector2(direction.x, direction.z);
				controlsChanged = true;
			}
			
			direction *= movementSpeed;
			
			// Climb speed grows with wall steepness: a floor normal (y = 1) gives 0, a vertical
			// wall (y = 0) gives the full wallclimbSpeed. Gravity has no effect here because the
			// whole velocity is overwritten.
			if (attractionFinder.hasClosest) {
				direction.y = (1f - Mathf.Clamp01(attractionFinder.normal.y)) * wallclimbSpeed * Input.GetAxis("Vertical");
				
				if (Input.GetAxis("Jump") > 0f) {
					if (!jumping) {
						jumping = true;
						controlsChanged = true;
						
						if (GameMenu.gameMenu.sound) {
							fxJump.Play();
						}
					}
					// The jump pushes along the surface normal and scales with the axis value,
					// each physics step while held.
					direction += Input.GetAxis("Jump") * jumpStrength * attractionFinder.normal;
				} else if (jumping) {
					jumping = false;
					controlsChanged = true;
				}
				
				body.velocity = direction;
				// velocity feeds the slime effect shader: the surface normal while attached, the
				// move direction while in the air.
				velocity = attractionFinder.normal;
			} else {
				// In the air only horizontal speed is set; physics keeps control of y.
				Vector3 vector = new Vector3(direction.x, body.velocity.y, direction.z);
				body.velocity = vector;
				velocity = vector.normalized;
			}
		}
		
		/// <summary>
		/// Landing loss: amt = (|vy| - 4) * 0.1 * mass. Example: vy 10 and mass 1 give 0.6, which
		/// is dropped as goo and lost. A loss happens only when |vy| &gt; 4 + 0.4 / mass.
		/// </summary>
		public void OnCollisionEnter(Collision c)
		{
			if (((1 << c.gameObject.layer) & attractionLayerMask.value) != 0) {
				float amt = (Mathf.Abs(c.relativeVelocity.y) - 4f) * 0.1f * mass;
				if (amt > 0.04f) {
					Vector3 cp = c.contacts[0].point;
					Client.client.Send(ClientGooDropPacket.Construct(true, cp.x, cp.y, cp.z, amt));
					LossMass(amt);
				}
			}
		}
		
		/// <summary>
		/// Each contact with a climbable layer becomes the finder's closest surface at distance 0.
		/// </summary>
		public void OnCollisionStay(Collision c)
		{
			if (((1 << c.gameObject.layer) & attractionLayerMask.value) != 0) {
				ContactPoint cp = c.contacts[0];
				attractionFinder.UpdateClosest(cp.point, cp.normal, 0f);
			}
		}
		
		/// <summary>
		/// sourceRadius equals the eating sphere radius in Update (mass * 0.5).
		/// </summary>
		public void UpdateMass()
		{
			attractionFinder.sourceRadius = mass * 0.5f;
			mtransform.localScale = Vector3.one * mass;
		}
		
		public void UpdateColor()
		{
			meshObj.material.SetColor("_MainColor", color);
			// Each call gives the mesh a new random yaw; the shadow uses the same colour at half
			// alpha.
			meshObj.transform.localRotation = Quaternion.Euler(new Vector3(270f, Random.Range(0f, 360f), 0f));
			shadowMeshObj.material.SetColor("_MainColor", new Color(color.r, color.g, color.b, 0.5f));
		}
		
		public void AddScore(int am)
		{
			score += am;
			GameMenu.gameMenu.scoreText.text = "score: " + score;
		}
		
		/// <summary>
		/// Only flags the change; the scale update and death check run in the next Update.
		/// </summary>
		public void LossMass(float smass)
		{
			mass -= smass;
			hasMass = true;
		}
		
		/// <summary>
		/// The spawn point is resolved later in Update, and velocity is zeroed there.
		/// </summary>
		public void Respawn()
		{
			mass = 0.1f;
			hasMass = true;
			score = 0;
			AddScore(0);
			hasSpawnPos = true;
		}
		
		public void Spawn()
		{
			hasSpawnPos = true;
		}
		
		public AttractionFinder GetAttractionFinder()
		{
			return attractionFinder;
		}
		
		private void updateNetControls()
		{
			// Movement and jump state packed into a control packet; the rate limit in Update does
			// not apply here.
			Client.client.Send(
				ClientControlStatePacket.Construct(
				moveDir.x, moveDir.y, jumping));
		}
		
		/// <summary>
		/// Runs for as long as the coroutine lives, starting from init.
		/// </summary>
		private IEnumerator netStateUpdater()
		{
			while (true)
			{
				// Every 0.5 s this sends body state while alive; while dead it sends a state
				// packet with CLIENT_STATE_NOTIMEOUT instead.
				if (mass >= 0.1f) {
					Vector3 pos = mtransform.position;
					Vector3 vel = body.velocity;
					Client.client.Send(ClientBodyStatePacket.Construct(pos.x, pos.y, pos.z, vel.x, vel.y, vel.z));
				} else {
					Client.client.Send(ClientStatePacket.Construct(Packet.CLIENT_STATE_NOTIMEOUT));
				}
				
				yield return new WaitForSeconds(0.5f);
			}
		}
		
		private IEnumerator nearPlayerSearch()
		{
			while (true)
			{
				OnlinePlayer cop;
				float cd = Game.game.GetClosestOnlinePlayer(mtransform.position, out cop);
				// The name shows only when some online player lies within 1 unit; otherwise the
				// text is cleared.
				if (cop == null || cd > 1f) {
					GameMenu.gameMenu.nearPlayerText.text = string.Empty;
				} else {
					GameMenu.gameMenu.nearPlayerText.text = cop.username;
				}
				
				yield return new WaitForSeconds(3f);
			}
		}
		
		/// <summary>
		/// Clears movement and sends at once, without waiting for the 0.25 s limit.
		/// </summary>
		public void StopMoveControls()
		{
			moveDir = Vector2.zero;
			jumping = false;
			updateNetControls();
		}
	}
}
