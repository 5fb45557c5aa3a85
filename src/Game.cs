using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GooOnline {
    /// <summary>
    /// The <c>main</c> script for Gameplay.
    /// <para>Spawns the player, finds the actual <c>Player</c> script(s) and other
    /// prefabs including other players, goo drops, and AIs.
    /// The reason for this is due to how the network client works, all objects are
    /// loaded and unloaded dynamically.</para>
    /// </summary>
    public class Game : MonoBehaviour {
        /// <summary>
        /// Maximum amount of total online players including the player.<para/>
        /// ids 0-63
        /// </summary>
        public const int MAX_NUMBER_OF_CLIENTS = 64;

        /// <summary>
        /// Maximum amount of goo drops on the map at once.<para/>
        /// id 0-254
        /// </summary>
        public const int MAX_NUMBER_OF_DROPS = 255;

        /// <summary>
        /// Maximum amount of ais on the map at once.<para/>
        /// id 0-7
        /// </summary>
        public const int MAX_NUMBER_OF_AIS = 8;

        /// <summary>
        /// When total goo drop mass is equil to or greater than this number, stop spawning new drops.
        /// </summary>
        private const float SPAWN_MASS_LIMIT = 5.0f;


        /// <summary>
        /// Reference to the game manager.
        /// </summary>
        public static Game game;


        /// <summary>
        /// Points from which spawn positions are searched.
        /// </summary>
        public Transform[] spawnPoints;


        /// <summary>
        /// GameObject prefab for online players.
        /// </summary>
        public GameObject onlinePlayerPrefab;
        /// <summary>
        /// GameObject prefab for goo drops.
        /// </summary>
        public GameObject gooDropPrefab;
        /// <summary>
        /// GameObject prefab for online ais.
        /// </summary>
        public GameObject aiPrefab;
        /// <summary>
        /// Count of current online players
        /// </summary>
        private int numberOfClients = 0;
        /// <summary>
        /// Count of current drops
        /// </summary>
        private int numberOfDrops = 0;
        /// <summary>
        /// Count of current ais
        /// </summary>
        private int numberOfAis = 0;
        /// <summary>
        /// Count of current ais that this player owns
        /// </summary>
        private int numberOfOwnedAis = 0;
        /// <summary>
        /// Going back to main menu?
        /// </summary>
        private bool goMainMenu = false;


        /// <summary>
        /// Lock object for clientLoadQueue.
        /// </summary>
        private readonly object clientLoadQueueLock = new object();
        /// <summary>
        /// Lock object for clientUnloadQueue.
        /// </summary>
        private readonly object clientUnloadQueueLock = new object();
        /// <summary>
        /// Lock object for dropLoadQueue.
        /// </summary>
        private readonly object dropLoadQueueLock = new object();
        /// <summary>
        /// Lock object for dropUnloadQueue.
        /// </summary>
        private readonly object dropUnloadQueueLock = new object();
        /// <summary>
        /// Lock object for aiLoadQueue.
        /// </summary>
        private readonly object aiLoadQueueLock = new object();
        /// <summary>
        /// Lock object for aiUnloadQueue.
        /// </summary>
        private readonly object aiUnloadQueueLock = new object();


        /// <summary>
        /// Queue for online players being loaded into game.
        /// </summary>
        private readonly ObjectQueue clientLoadQueue = new ObjectQueue(processClientLoadQueue);
        /// <summary>
        /// Queue for online players being unloaded from the game.
        /// </summary>
        private readonly ObjectQueue clientUnloadQueue = new ObjectQueue(processClientUnloadQueue);
        /// <summary>
        /// Queue for goo drops being loaded into the game.
        /// </summary>
        private readonly ObjectQueue dropLoadQueue = new ObjectQueue(processDropLoadQueue);
        /// <summary>
        /// Queue for goo drops being unloaded from the game.
        /// </summary>
        private readonly ObjectQueue dropUnloadQueue = new ObjectQueue(processDropUnloadQueue);
        /// <summary>
        /// Queue for ais being loaded into the game.
        /// </summary>
        private readonly ObjectQueue aiLoadQueue = new ObjectQueue(processAiLoadQueue);
        /// <summary>
        /// Queue for ais being unloaded from the game.
        /// </summary>
        private readonly ObjectQueue aiUnloadQueue = new ObjectQueue(processAiUnloadQueue);
        /// <summary>
        /// Queue for objects not visible to the player until next update for
        /// delay bug
        /// </summary>
        private readonly List<OnlinePlayer> activeQueue = new List<OnlinePlayer>();


        /// <summary>
        /// AIs referenced by their id
        /// max of 8
        /// use for direct unloading
        /// </summary>
        private readonly OnlineAI[] ais = new OnlineAI[MAX_NUMBER_OF_AIS];
        /// <summary>
        /// Gloabal Clients referenced by their id
        /// max of 64
        /// use for direct unloading
        /// </summary>
        private readonly OnlinePlayer[] clients = new OnlinePlayer[MAX_NUMBER_OF_CLIENTS];
        /// <summary>
        /// Goo drops referenced by their id
        /// max of 255
        /// use for direct unloading
        /// </summary>
        private readonly GooDrop[] gooDrops = new GooDrop[MAX_NUMBER_OF_DROPS];


        /// <summary>
        /// Sum of all goo drops mass for maintaining goo drop count
        /// </summary>
        private float gooDropsTotalMass = 0f;


        /// <summary>
        /// Message set when going to the main menu. Displayed in Status text in the main menu.
        /// </summary>
        public static string gameToMenuMessage = null;
        /// <summary>
        /// Stores players to load onto the next map when changing maps.
        /// </summary>
        private static readonly List<OnlinePlayerEntry> nextMapPlayers = new List<OnlinePlayerEntry>();
        /// <summary>
        /// Maps List
        /// </summary>
        public static readonly MapDefine[] MAPS = new MapDefine[]{
            new MapDefine("Dry Jungle", 1, 0),
            new MapDefine("Science Class", 2, 1),
            new MapDefine("Alpine Forest", 3, 2)
        };


        /// <summary>
        /// Set the reference.
        /// </summary>
        private void Awake() {
            game = this;
        }


        /// <summary>
        /// Begin spawner coroutines.<para/>
        /// Check if changing maps or entering the game for network client events.
        /// </summary>
        private void Start() {
            // On a map change the players held from the previous map are replayed into the load
            // queue so they reappear here; otherwise this is the first map after connecting.
            if (Client.client.ChangingMap()) {
                Client.client.MapLoaded();

                // Re-queue saved players for drawing
                int len = nextMapPlayers.Count;
                // The saved list is walked from the end, and ObjectQueue.Process also runs in
                // reverse, so the players are loaded in their original saved order. The network
                // side may queue a player at the same time, so this holds the queue's lock.
                lock (clientLoadQueueLock) {
                    while (len-- > 0) {
                        clientLoadQueue.Queue(nextMapPlayers[len]);
                    }
                }

                // Cleared so that a later map change, or a later entry from the main menu, starts
                // from an empty store.
                nextMapPlayers.Clear();
            } else {
                Client.client.MapAndGameLoaded();
            }
            StartCoroutine(dropSpawner());
            StartCoroutine(aiSpawner());
        }


        /// <summary>
        /// Check queues if they need processing. Also check if going back to main menu.
        /// </summary>
        private void Update() {
            // The flag is never reset here, because loading scene 0 destroys this object along
            // with its flag.
            if (goMainMenu) {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                SceneManager.LoadScene(0);
            }
            if (clientLoadQueue.NeedsProcessing()) {
                // Producers queue under the same lock from the network side, so entries added
                // during Process cannot slip in between the callbacks and the Clear that follows
                // them.
                lock (clientLoadQueueLock) {
                    clientLoadQueue.Process();
                }
            }
            if (clientUnloadQueue.NeedsProcessing()) {
                lock (clientUnloadQueueLock) {
                    clientUnloadQueue.Process();
                }
            }
            if (dropLoadQueue.NeedsProcessing()) {
                lock (dropLoadQueueLock) {
                    dropLoadQueue.Process();
                }
            }
            if (dropUnloadQueue.NeedsProcessing()) {
                lock (dropUnloadQueueLock) {
                    dropUnloadQueue.Process();
                }
            }
            if (aiLoadQueue.NeedsProcessing()) {
                lock (aiLoadQueueLock) {
                    aiLoadQueue.Process();
                }
            }
            if (aiUnloadQueue.NeedsProcessing()) {
                lock (aiUnloadQueueLock) {
                    aiUnloadQueue.Process();
                }
            }

            // Only one respawned player becomes visible per frame, and only on a frame after Spawn
            // was called in RespawnOnlinePlayer.
            if (activeQueue.Count > 0) {
                activeQueue[0].gameObject.SetActive(true);
                activeQueue.RemoveAt(0);
            }
        }


        /// <summary>
        /// Loads all existing online players in game into the next map's OnlinePlayer Queue.
        /// </summary>
        public void StorePlayersForNextMap() {
            // The store is static so it survives the scene load; the list is rebuilt from scratch
            // each time so that players who left in the meantime are dropped.
            nextMapPlayers.Clear();
            for (int i = 0; i < MAX_NUMBER_OF_CLIENTS; i++) {
                if (clients[i] != null) {
                    OnlinePlayer op = clients[i];
                    nextMapPlayers.Add(new OnlinePlayerEntry(i, op.username, op.color, op.mass));
                }
            }
        }


        /// <summary>
        /// Looks through the store for this id and removes it since they are still active on this mid-change
        /// </summary>
        /// <param name="pid"></param>
        public static void RemoveOnlinePlayerEntryMidChange(int pid) {
            // Only the first match is removed; ids are slot indices, so a duplicate would need the
            // same id to be stored twice.
            int i = nextMapPlayers.Count;
            while (i-- > 0) {
                if (nextMapPlayers[i].id == pid) {
                    nextMapPlayers.RemoveAt(i);
                    return;
                }
            }
        }


        /// <summary>
        /// Checks if it is time to spawn an AI.
        /// </summary>
        /// <returns></returns>
        private IEnumerator aiSpawner() {
            while (true) {
                // At most two AIs owned by this client. After a spawn request the loop waits 10 s
                // and then 5 s more, for 15 s in all; otherwise it checks again every 5 s.
                if (numberOfAis < MAX_NUMBER_OF_AIS && numberOfOwnedAis < 2) {
                    SpawnAI();
                    // The owned count goes up only when the server's load reaches
                    // processAiLoadQueueL, so this wait keeps a second request from being sent
                    // before that reply arrives.
                    yield return new WaitForSeconds(10f);
                }
                yield return new WaitForSeconds(5f);
            }
        }


        /// <summary>
        /// Every second, check to see if a goo drop should be spawned.
        /// <para>-max goo drop limit not reached</para>
        /// <para>-max goo drop mass limit not reached</para>
        /// <para>-spawn chance</para>
        /// <para>-near terrain</para>
        /// <para>-at least 1.5m from player</para>
        /// </summary>
        private IEnumerator dropSpawner() {
            while (true) {
                // On average a drop is attempted on half of the one-second ticks. The mass limit
                // compares against the summed mass of drops already loaded, so a drop that was
                // requested but not yet loaded does not count yet.
                if (gooDropsTotalMass < SPAWN_MASS_LIMIT && numberOfDrops < MAX_NUMBER_OF_DROPS && Random.value > 0.5f) {
                    Vector3 pos = Player.player.mtransform.position;
                    AttractionFinder af = Player.player.GetAttractionFinder();
                    Vector3 rdir = Random.rotationUniform * Vector3.forward;

                    // Flips the ray toward the attracting surface when it points away from it, so
                    // the ray is more likely to hit nearby terrain.
                    if (af.hasClosest && Vector3.Dot(rdir, af.normal) < 0) {
                        rdir *= -1f;
                    }

                    // The drop must sit farther out than the player's own size plus 1.5 m. For
                    // example, with mass 2 a hit at 3 m fails because 3 is not more than 3.5.
                    if (Physics.Raycast(pos, rdir, out RaycastHit rhit, 10f, Player.player.attractionLayerMask) && rhit.distance > 1.5f + Player.player.mass) {
                        float rmass = Random.Range(0.05f, 0.2f);
                        // The drop is pulled back from the surface in proportion to its mass. For
                        // example, with rmass 0.2 and a hit at 4 m, the drop is placed at 3.98 m.
                        Vector3 spos = pos + (rdir * (rhit.distance - rmass * 0.1f));

                        // Only a request is sent here. The drop appears through LoadOnlineGooDrop
                        // once the server echoes it, which is also when its mass is counted.
                        Client.client.Send(ClientGooDropPacket.Construct(false, spos.x, spos.y, spos.z, rmass));

                        yield return new WaitForSeconds(10f);
                    }
                }

                yield return new WaitForSeconds(1f);
            }
        }


        /// <summary>
        /// Find spawn point, returns the vector3 point where
        /// the player should be spawned in
        /// </summary>
        /// <returns></returns>
        public Vector3 FindSpawnPoint() {
            RaycastHit rhit = new RaycastHit();
            bool fhit = false;
            Vector3 rdir = Vector3.one;
            // This keeps firing random rays until one hits a surface whose normal does not point
            // downward. It has no attempt limit, so the spawn points must have attraction-layer
            // geometry within 10 m.
            while (!fhit) {
                if (Physics.Raycast(spawnPoint(), rdir = Random.rotationUniform * Vector3.up, out rhit, 10f, Player.player.attractionLayerMask)) {
                    if (rhit.normal.y >= 0f) {
                        fhit = true;
                    }
                }
            }
            // Steps back 0.05 m along the ray so the spawn point sits just off the surface.
            return rhit.point - (rdir * 0.05f);
        }


        /// <summary>
        /// Returns the position of a random point from the spawn points array.
        /// </summary>
        private Vector3 spawnPoint() {
            // The int overload of Random.Range excludes its upper bound, so every element of the
            // array can be chosen. An empty array would throw here.
            return spawnPoints[Random.Range(0, spawnPoints.Length)].position;
        }


        /// <summary>
        /// Requests that an ai be spawned.
        /// Not direct to prevent multiple ais being made with the same id,
        /// such as with ais spawning ais. (Network conflicts)
        /// </summary>
        public void SpawnAI() {
            Client.client.Send(ClientStatePacket.Construct((byte)ClientState.S_AI_SPAWN));
        }


        /// <summary>
        /// Requests that the online player should respawn.
        /// </summary>
        /// <param name="pid"></param>
        public void RespawnOnlinePlayer(int pid) {
            // The id is checked against the bounds before it indexes clients, the same as in the
            // other lookups by id.
            if (pid < 0 || pid >= MAX_NUMBER_OF_CLIENTS) {
                return;
            }
            OnlinePlayer op = clients[pid];
            if (op == null) {
                return;
            }
            op.Spawn();
            // Made visible later in Update rather than here.
            activeQueue.Add(op);
        }


        /// <summary>
        /// Requests that the online player be loaded.
        /// </summary>
        public void LoadOnlinePlayer(int pid, string nm, Color col, float ms) {
            lock (clientLoadQueueLock) {
                clientLoadQueue.Queue(new OnlinePlayerEntry(pid, nm, col, ms));
            }
        }


        /// <summary>
        /// Requests that the online player be unloaded by their id.
        /// </summary>
        public void UnloadOnlinePlayer(int pid) {
            lock (clientUnloadQueueLock) {
                clientUnloadQueue.Queue(pid);
            }
        }


        /// <summary>
        /// Requests that the goo drop be loaded.
        /// </summary>
        public void LoadOnlineGooDrop(int gid, float x, float y, float z, float mass, bool players) {
            lock (dropLoadQueueLock) {
                dropLoadQueue.Queue(new OnlineGooDropEntry(gid, x, y, z, mass, players));
            }
        }


        /// <summary>
        /// Requests that the goo drop be unloaded by its id.
        /// </summary>
        public void UnloadOnlineGooDrop(int gid) {
            lock (dropUnloadQueueLock) {
                dropUnloadQueue.Queue(gid);
            }
        }


        /// <summary>
        /// Requests that the ai be loaded and determines
        /// if the ai is "owned" by this client or not.
        /// </summary>
        public void LoadOnlineAI(int aid, bool auth) {
            lock (aiLoadQueueLock) {
                aiLoadQueue.Queue(new OnlineAIEntry(aid, auth));
            }
        }


        /// <summary>
        /// Requests that the ai be unloaded by its id.
        /// </summary>
        public void UnloadOnlineAI(int aid) {
            lock (aiUnloadQueueLock) {
                aiUnloadQueue.Queue(aid);
            }
        }


        /// <summary>
        /// Online player count + 1 for the offline player.
        /// </summary>
        public int GetNumberOfOnlinePlayers() {
            // The local player is not stored in clients, so one is added for it.
            return numberOfClients + 1;
        }


        /// <summary>
        /// Gets the online player by their client id.
        /// </summary>
        public OnlinePlayer GetOnlinePlayer(int id) {
            // Out-of-range ids return null rather than throwing.
            if (id < 0 || id >= MAX_NUMBER_OF_CLIENTS) {
                return null;
            }
            return clients[id];
        }


        /// <summary>
        /// Gets the goo drop by its id.
        /// </summary>
        public GooDrop GetGooDrop(int gid) {
            if (gid < 0 || gid >= MAX_NUMBER_OF_DROPS) {
                return null;
            }
            return gooDrops[gid];
        }


        /// <summary>
        /// Gets the AI by its id.
        /// </summary>
        public OnlineAI GetOnlineAI(int id) {
            if (id < 0 || id >= MAX_NUMBER_OF_AIS) {
                return null;
            }
            return ais[id];
        }


        /// <summary>
        /// Gets the distance and the closest online player relative to the specified position.
        /// </summary>
        public float GetClosestOnlinePlayer(Vector3 pos, out OnlinePlayer closest) {
            // The returned value is the squared distance. It stays float.MaxValue when nothing
            // qualifies, and closest is null in that case.
            int len = MAX_NUMBER_OF_CLIENTS; // inlined
            int index = -1;
            float dist = float.MaxValue;
            while (len-- > 0) {
                OnlinePlayer op = clients[len];
                // Players below 0.1 mass are skipped as if absent.
                if (op != null && op.mass >= 0.1f) {
                    Vector3 diff = op.mtransform.position - pos;
                    float current = diff.sqrMagnitude;
                    if (current < dist) {
                        dist = current;
                        index = len;
                    }
                }
            }

            if (index == -1) {
                closest = null;
            } else {
                closest = clients[index];
            }
            return dist;
        }


        /// <summary>
        /// Gets the direction to the closest thing to attack smaller than the relative
        /// online ai.
        /// </summary>
        public Vector3 GetDirectionToMassSmallerThan(OnlineAI ai) {
            Vector3 direction = Vector3.zero;
            float shortestDistance = float.MaxValue;

            float aiMass = ai.mass;
            Vector3 aiPos = ai.mtransform.position;

            // The local player counts as a candidate only when it is strictly smaller than the AI.
            if (Player.player.mass < aiMass) {
                direction = Player.player.mtransform.position - aiPos;
                shortestDistance = direction.sqrMagnitude;
            }

            int len;
            Vector3 dir;

            // Clients
            len = MAX_NUMBER_OF_CLIENTS; // inlined
            while (len-- > 0) {
                if (clients[len] != null) {
                    OnlinePlayer op = clients[len];
                    if (op.mass < aiMass) {
                        dir = op.mtransform.position - aiPos;
                        float d = dir.sqrMagnitude;
                        if (d < shortestDistance) {
                            direction = dir;
                            shortestDistance = d;
                        }
                    }
                }
            }

            // Goo Drops
            len = MAX_NUMBER_OF_DROPS; // inlined
            // Goo drops are always treated as prey whatever their mass.
            while (len-- > 0) {
                if (gooDrops[len] != null) {
                    dir = gooDrops[len].mtransform.position - aiPos;
                    float d = dir.sqrMagnitude;
                    if (d < shortestDistance) {
                        direction = dir;
                        shortestDistance = d;
                    }
                }
            }

            // Ais
            len = MAX_NUMBER_OF_AIS; // inlined
            // The AI passed in is never picked, because its own mass is not strictly less than
            // itself.
            while (len-- > 0) {
                if (ais[len] != null) {
                    OnlineAI o = ais[len];
                    if (o.mass < aiMass) {
                        dir = o.mtransform.position - aiPos;
                        float d = dir.sqrMagnitude;
                        if (d < shortestDistance) {
                            direction = dir;
                            shortestDistance = d;
                        }
                    }
                }
            }

            // When nothing qualifies, direction stays Vector3.zero, and normalizing it returns
            // zero.
            return direction.normalized;
        }


        /// <summary>
        /// Gets the direction to the closest thing bigger than the relative
        /// online ai.
        /// </summary>
        public Vector3 GetDirectionToMassBiggerThan(OnlineAI ai) {
            Vector3 direction = Vector3.zero;
            float shortestDistance = float.MaxValue;

            float aiMass = ai.mass;
            Vector3 aiPos = ai.mtransform.position;

            // Drops are not considered here, only players and AIs strictly heavier than the AI.
            if (Player.player.mass > aiMass) {
                direction = Player.player.mtransform.position - aiPos;
                shortestDistance = direction.sqrMagnitude;
            }

            int len;
            Vector3 dir;

            // Clients
            len = MAX_NUMBER_OF_CLIENTS; // inlined
            while (len-- > 0) {
                if (clients[len] != null) {
                    OnlinePlayer op = clients[len];
                    if (op.mass > aiMass) {
                        dir = op.mtransform.position - aiPos;
                        float d = dir.sqrMagnitude;
                        if (d < shortestDistance) {
                            direction = dir;
                            shortestDistance = d;
                        }
                    }
                }
            }

            // Ais
            len = MAX_NUMBER_OF_AIS; // inlined
            while (len-- > 0) {
                if (ais[len] != null) {
                    OnlineAI o = ais[len];
                    if (o.mass > aiMass) {
                        dir = o.mtransform.position - aiPos;
                        float d = dir.sqrMagnitude;
                        if (d < shortestDistance) {
                            direction = dir;
                            shortestDistance = d;
                        }
                    }
                }
            }

            return direction.normalized;
        }


        /// <summary>
        /// Called when the player queue needs processing.
        /// Instantiates the player prefab and passes in its id, name, color,
        /// and mass from the entry.
        /// </summary>
        /// <param name="ope">Parameters of Online Player</param>
        private void processClientLoadQueueL(OnlinePlayerEntry ope) {
            if (ope.id < 0 || ope.id >= MAX_NUMBER_OF_CLIENTS) {
                return;
            }
            // Players appear at a random spawn point first; their real position presumably comes
            // from later network updates.
            OnlinePlayer op = Instantiate(onlinePlayerPrefab, spawnPoint(), Quaternion.identity).GetComponent<OnlinePlayer>();
            op.color = ope.color;
            op.username = ope.name;
            op.id = ope.id;
            op.mass = ope.mass;
            op.UpdateMass();
            op.UpdateColor();
            // A repeated load for an occupied id overwrites the slot and increments the count
            // again.
            clients[ope.id] = op;
            numberOfClients++;
            GameMenu.gameMenu.UpdateServerInfoText();
        }
        /// <summary>
        /// The queues take static delegates because they are created in field initializers, so this
        /// routes each call through the current Game instance.
        /// </summary>
        private static void processClientLoadQueue(object o) { game.processClientLoadQueueL((OnlinePlayerEntry)o); }


        /// <summary>
        /// Checks if the player exists, if so destroys the game object and clears
        /// the index in the array.
        /// </summary>
        private void processClientUnloadQueueL(int pid) {
            if (pid < 0 || pid >= MAX_NUMBER_OF_CLIENTS) {
                return;
            }
            // An unload can arrive for an id that was never loaded here, so the count is only
            // decreased for a filled slot.
            if (clients[pid] == null) { // when player loads into game after starting
                return;                 // game w/o tutorial.
            }
            Destroy(clients[pid].gameObject);
            clients[pid] = null;
            numberOfClients--;
            GameMenu.gameMenu.UpdateServerInfoText();
        }
        private static void processClientUnloadQueue(object pid) { game.processClientUnloadQueueL((int)pid); }


        /// <summary>
        /// Function to instantiate drop and setup stored properties.
        /// </summary>
        private void processDropLoadQueueL(OnlineGooDropEntry oge) {
            if (oge.id < 0 || oge.id >= MAX_NUMBER_OF_DROPS) {
                return;
            }
            GooDrop gd = Instantiate(gooDropPrefab, new Vector3(oge.x, oge.y, oge.z), Random.rotationUniform).GetComponent<GooDrop>();
            gd.isPlayers = oge.players;
            gd.mass = oge.mass;
            gd.id = oge.id;
            gd.UpdateMass();
            gooDrops[oge.id] = gd;
            // Running total used by dropSpawner's SPAWN_MASS_LIMIT check.
            gooDropsTotalMass += gd.mass;
            numberOfDrops++;
        }
        private static void processDropLoadQueue(object o) { game.processDropLoadQueueL((OnlineGooDropEntry)o); }


        /// <summary>
        /// Destroy goo drop by id.
        /// </summary>
        private void processDropUnloadQueueL(int gid) {
            if (gid < 0 || gid >= MAX_NUMBER_OF_DROPS || gooDrops[gid] == null) {
                return;
            }
            Destroy(gooDrops[gid].gameObject);
            // The mass is read after Destroy, which is fine because Unity destroys the object only
            // at the end of the frame.
            gooDropsTotalMass -= gooDrops[gid].mass;
            numberOfDrops--;
            gooDrops[gid] = null;
        }
        private static void processDropUnloadQueue(object o) { game.processDropUnloadQueueL((int)o); }


        private void processAiLoadQueueL(OnlineAIEntry ai) {
            if (ai.id < 0 || ai.id >= MAX_NUMBER_OF_AIS) {
                return;
            }
            OnlineAI oai = Instantiate(aiPrefab).GetComponent<OnlineAI>();
            oai.id = ai.id;
            oai.isAuthor = ai.author;
            if (ai.author) {
                // Owned AIs are counted separately so aiSpawner can cap them at two.
                numberOfOwnedAis++;
            }
            oai.StartNetUpdater();
            oai.Spawn();
            ais[ai.id] = oai;
            numberOfAis++;
        }
        private static void processAiLoadQueue(object o) { game.processAiLoadQueueL((OnlineAIEntry)o); }


        private void processAiUnloadQueueL(int aid) {
            if (aid < 0 || aid >= MAX_NUMBER_OF_AIS || ais[aid] == null) {
                return;
            }
            // The owned count is decreased before the reference is cleared, to mirror the
            // increment made on load.
            if (ais[aid].isAuthor) {
                numberOfOwnedAis--;
            }
            Destroy(ais[aid].gameObject);
            ais[aid] = null;
            numberOfAis--;
        }
        private static void processAiUnloadQueue(object o) { game.processAiUnloadQueueL((int)o); }


        /// <summary>
        /// Sets the menu message and loads the MainMenu on the next update.
        /// </summary>
        public static void GoMainMenu(string msg) {
            gameToMenuMessage = msg;
            // Before any map has loaded there is no live Game, so the main menu reloads itself.
            if (game == null) {
                MainMenu.mainMenu.loadSceneId = 0;
                return;
            }
            // The scene change itself is deferred to Update.
            game.goMainMenu = true;
        }


        /// <summary>
        /// Set the load scene id to the map with the specified id.
        /// </summary>
        public static void LoadMap(int mapId) {
            if (mapId < 0 || mapId >= MAPS.Length) {
                return;
            }
            // Only stores the scene id; MainMenu.Update performs the load.
            MainMenu.mainMenu.loadSceneId = MAPS[mapId].sceneId;
        }
    }

    /// <summary>
    /// sceneId is the build index passed to SceneManager.LoadScene, and mapId is the index into
    /// MAPS.
    /// </summary>
    public struct MapDefine {  // simple way to store
        public string name;    // the map names and
        public int sceneId;    // the scene buid config ids
        public int mapId;      // for mapid reference
        public MapDefine(string n, int i, int m) { // constructor
            name = n;
            sceneId = i;
            mapId = m;
        }
    }

    public struct OnlinePlayerEntry { // simple way to store
        public int id;                // online player values
        public string name;          // for loading into game queue
        public Color color;
        public float mass;
        public OnlinePlayerEntry(int i, string n, Color c, float m) { // constructor
            id = i;
            name = n;
            color = c;
            mass = m;
        }
    }

    public struct OnlineGooDropEntry { // simple way to store
        public int id;                 // goo drop values
        public float x;                // for loading into game queue
        public float y;
        public float z;
        public float mass;
        public bool players;
        public OnlineGooDropEntry(int i, float a, float b, float c, float m, bool p) { // constructor
            id = i;
            x = a;
            y = b;
            z = c;
            mass = m;
            players = p;
        }
    }

    public struct OnlineAIEntry { // simple way to store
        public int id;            // ai values
        public bool author;       // for loading into game queue
        public OnlineAIEntry(int i, bool b) { // constructor
            id = i;
            author = b;
        }
    }

    /// <summary>
    /// A simple queue for processesing objects in the game thread (Unity).
    /// </summary>
    public class ObjectQueue {
        public delegate void ProcessFunction(object o);
        private ProcessFunction func;
        private readonly List<object> queue = new List<object>();
        public ObjectQueue(ProcessFunction pf) {
            func = pf;
        }

        /// <summary>
        /// Processes the queue in reverse order using the ProcessFunction pf
        /// and clears the queue.
        /// </summary>
        public void Process() {
            // Items run last-in first-out, then the whole list is cleared. Callers must hold the
            // matching lock so that nothing is added between the loop and the Clear.
            if (queue.Count > 0) {
                int len = queue.Count;
                while (len-- > 0) {
                    func(queue[len]);
                }
                queue.Clear();
            }
        }

        /// <summary>
        /// Does the queue need processing?
        /// </summary>
        public bool NeedsProcessing() {
            return queue.Count != 0;
        }

        /// <summary>
        /// Queues the provided object for processing later by the function pf.
        /// </summary>
        public void Queue(object o) {
            queue.Add(o);
        }
    }
}
