using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace GooOnline {
    /// <summary>
    /// In game element's controller and listener.
    /// <para>Handles chat, death screen, pause menu, and toggles.</para>
    /// </summary>
    public class GameMenu : MonoBehaviour {
        /// <summary>
        /// Limit to the size of the the chat log.
        /// </summary>
        private const int CHAT_LOG_LIMIT = 50;
        /// <summary>
        /// Reference to the game menu.
        /// </summary>
        public static GameMenu gameMenu;


        public GameObject mouseMenu;
        public GameObject inGameScreen;
        public GameObject loadingScreen;
        public GameObject deathScreen;
        public InputField chatInput;
        public Text chatText;
        public Text scoreText;
        public Text deathScreenText;
        public Text nearPlayerText;
        public Text musicBtnText;
        public Text soundBtnText;
        public Text serverInfoText;


        /// <summary>
        /// Is the game paused? (mouse menu popped up)
        /// </summary>
        public bool paused;
        /// <summary>
        /// A build index to load on the next Update; -1 means none.
        /// </summary>
        public int switchMap = -1;
        /// <summary>
        /// Should sound effects be played?
        /// </summary>
        public bool sound = true;
        /// <summary>
        /// Should music be played?
        /// </summary>
        public bool music = true;
        public static string REGION_NAME;
        /// <summary>
        /// Source of music track.
        /// </summary>
        public AudioSource mapTrack;
        /// <summary>
        /// Stores player chat messages. Removes the oldest five entries
        /// when the entry limit is reached.
        /// </summary>
        List<string> chatLog = new List<string>();
        /// <summary>
        /// Set inside AddChatMessage, unset when updated only complete inside update in g thread
        /// </summary>
        private bool chatLogNeedsUpdating = false;


        /// <summary>
        /// Set reference, hide death screen, mouse menu, and in game screen before the loading screen ends.
        /// </summary>
        private void Awake() {
            gameMenu = this;
            deathScreen.SetActive(false);
            mouseMenu.SetActive(false);
            inGameScreen.SetActive(false);
            loadingScreen.SetActive(true);
        }


        /// <summary>
        /// Load toggle values, show them, play the map's track if music is on, update server info text.
        /// </summary>
        private void Start() {
            if (PlayerPrefs.HasKey("music")) {
                // Only the "music" key is checked, yet "sound" is read too. GetInt returns 0 for a
                // missing key, which would read as off.
                sound = PlayerPrefs.GetInt("sound") == 1;
                music = PlayerPrefs.GetInt("music") == 1;
            } else {
                sound = true;
                music = true;
            }
            soundBtnText.text = "[" + (sound ? " " : "X") + "] SOUND";
            musicBtnText.text = "[" + (music ? " " : "X") + "] MUSIC";
            if (music && mapTrack != null) {
                mapTrack.Play();
            }
            UpdateServerInfoText();
        }


        /// <summary>
        /// If chat log needs to be updated in the game thread.
        /// </summary>
        private void Update() {
            // AddChatMessage may run on the network thread, so the log is read under its lock.
            lock (chatLog) {
                if (chatLogNeedsUpdating) {
                    updateChatLog();
                    chatLogNeedsUpdating = false;
                }
            }

            if (switchMap != -1) {
                SceneManager.LoadScene(switchMap);
                switchMap = -1;
            }
        }


        /// <summary>
        /// Hide and lock the cursor and hide the loading screen while showing the in game screen.
        /// </summary>
        public void HideLoadingScreen() {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;

            inGameScreen.SetActive(true);
            loadingScreen.SetActive(false);
        }


        /// <summary>
        /// Show the death screen and the mouse cursor. Set the menu values.
        /// </summary>
        public void DeathScreen(int score) {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            paused = false;

            // Rich text tags require the Text component to have rich text enabled.
            deathScreenText.text = "<i>DEAD</i>\n" + "<b>FINAL SCORE</b>: " + score;

            deathScreen.SetActive(true);
            inGameScreen.SetActive(false);
            mouseMenu.SetActive(false);
        }


        /// <summary>
        /// Send the state to server to signal a player respawn
        /// and spawn the player.
        /// </summary>
        public void Respawn() {
            Client.client.Send(ClientStatePacket.Construct((byte)ClientState.S_RESPAWN));
            Player.player.Respawn();

            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;

            inGameScreen.SetActive(true);
            deathScreen.SetActive(false);
        }


        /// <summary>
        /// Not Implemented.
        /// </summary>
        public void MobileJump() {
        }


        /// <summary>
        /// Sends the chat message in the chat input box if conditions are met.
        /// <para>-length between 1 and 31</para>
        /// </summary>
        public void SendChatMessage() {
            string msg = chatInput.text;
            // Length counts UTF-16 code units, so 1 to 31 characters.
            if (msg.Length < 1 || msg.Length > 31) {
                return;
            }

            // Cleared only after validation, so an invalid entry stays for editing.
            chatInput.text = string.Empty;

            Client.client.Send(ClientChatMessagePacket.Construct(msg));

            // The sender's own message is echoed locally.
            AddChatMessage(Client.client.GetUsername(), msg);
        }


        /// <summary>
        /// Show the mouse cursor and the pause menu and stop player move controls.
        /// </summary>
        public void Pause() {
            Player.player.StopMoveControls();

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            paused = true;

            mouseMenu.SetActive(true);
        }


        /// <summary>
        /// Hide the mouse cursor and the pause menu.
        /// </summary>
        public void Resume() {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;

            paused = false;

            mouseMenu.SetActive(false);
        }


        /// <summary>
        /// Disconnects the client.
        /// </summary>
        public void Quit() {
            Client.client.Disconnect(false);
        }


        /// <summary>
        /// Not Implemented.
        /// </summary>
        public void Options() {
        }


        /// <summary>
        /// Toggle sound and update text.
        /// </summary>
        public void ToggleSound() {
            sound = !sound;
            saveToggles();

            // An X marks the option as turned off.
            soundBtnText.text = "[" + (sound ? " " : "X") + "] SOUND";
        }


        /// <summary>
        /// Toggle music and set its play/pause and update text.
        /// </summary>
        public void ToggleMusic() {
            music = !music;
            saveToggles();

            musicBtnText.text = "[" + (music ? " " : "X") + "] MUSIC";

            // Maps without a track still update the flag and text.
            if (mapTrack == null) {
                return;
            }

            if (music) {
                mapTrack.Play();
            } else {
                mapTrack.Stop();
            }
        }


        /// <summary>
        /// Stores both toggles (1 on, 0 off) for Start to load in the next game.
        /// </summary>
        private void saveToggles() {
            PlayerPrefs.SetInt("sound", sound ? 1 : 0);
            PlayerPrefs.SetInt("music", music ? 1 : 0);
        }


        /// <summary>
        /// Updates information about the server, such as name and population.
        /// </summary>
        public void UpdateServerInfoText() {
            serverInfoText.text = REGION_NAME + "\n" + Game.game.GetNumberOfOnlinePlayers() + "/" + Game.MAX_NUMBER_OF_CLIENTS + " online";
        }


        /// <summary>
        /// Adds a chat message to the chat log.
        /// </summary>
        public void AddChatMessage(string nm, string msg) {
            AddChatMessage("<b>" + nm + "</b>: " + msg + "\n");
        }


        /// <summary>
        /// Adds a chat message to the chat log.
        /// </summary>
        public void AddChatMessage(string txt) {
            lock (chatLog) {
                chatLog.Add(txt);

                // Trims five at a time, so the log size cycles between 45 and 49 entries. For example,
                // the 50th add leaves 45.
                if (chatLog.Count >= CHAT_LOG_LIMIT) {
                    chatLog.RemoveRange(0, 5);
                }

                // Only flagged here; the UI is rebuilt in Update, since this may be called away from
                // the main thread.
                chatLogNeedsUpdating = true;
            }
        }


        /// <summary>
        /// Adds all logs into a string, and adapts the chat areas
        /// ui size to be able to fit all the chat logs.
        /// </summary>
        private void updateChatLog() {
            string chatLogDisplayText = string.Empty;
            for (int i = 0; i < chatLog.Count; i++) {
                chatLogDisplayText += chatLog[i];
            }
            chatText.text = chatLogDisplayText;

            // Each line gets 50 units of height, the same number reused as CHAT_LOG_LIMIT. For
            // example, 10 entries give a height of 500.
            float newChatLength = chatLog.Count * CHAT_LOG_LIMIT;
            Vector2 sd = chatText.rectTransform.sizeDelta;
            sd.y = newChatLength;
            chatText.rectTransform.sizeDelta = sd;
        }
    }
}
