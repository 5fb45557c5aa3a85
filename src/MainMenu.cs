using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GooOnline {
    /// <summary>
    /// Not much to say, the main menu.
    /// </summary>
    public class MainMenu : MonoBehaviour {
        /// <summary>
        /// Reference to the Main Menu.
        /// </summary>
        public static MainMenu mainMenu;


        public Dropdown region;
        public InputField nameInput;
        public Text status;
        /// <summary>
        /// Load a scene by its id next update (g thread only)
        /// </summary>
        public int loadSceneId = -1;


        /// <summary>
        /// Set Ref, and add server regions to dropdown.
        /// </summary>
        private void Awake() {
            mainMenu = this;
            List<string> regionStrings = new List<string>();
            for (int i = 0; i < Client.REGIONS.Length; i++) {
                regionStrings.Add(Client.REGIONS[i].name);
            }

            region.AddOptions(regionStrings);

            // Check if disconnected from a game
            if (Game.gameToMenuMessage != null) {
                status.text = Game.gameToMenuMessage;
                Game.gameToMenuMessage = null;
            }
        }


        /// <summary>
        /// Load a scene if loadSceneid != -1
        /// </summary>
        private void Update() {
            if (loadSceneId != -1) {
                // loadSceneId is never reset to -1 here, so LoadScene is called again each frame
                // until this object is destroyed by the scene change.
                SceneManager.LoadScene(loadSceneId);
            }
        }


        /// <summary>
        /// Connects the client if the player name is between 1-12 characers.
        /// <para>Passes in the server to connect to and the player name.</para>
        /// </summary>
        public void Play() {
            string nm = nameInput.text;
            // The limit is 1 to 12 UTF-16 characters, and the message is shown in the menu's
            // status text.
            if (nm.Length < 1 || nm.Length > 12) {
                status.text = "<color=red>Name must be between 1-12 characters long.</color>";
                return;
            }
            // Value runs from 0.75 to 1, so player colors are never dark.
            Color col = Random.ColorHSV(0f, 1f, 0f, 1f, 0.75f, 1f);
            if (Client.client.Connect(region.value, nm, col)) {
                status.text = "Connecting...";
            }
            else {
                status.text = "<color=red>Error connecting to server.</color>";
            }
        }


        /// <summary>
        /// Not Implemented.
        /// </summary>
        public void Options() {

        }


        /// <summary>
        /// Application Quit.
        /// </summary>
        public void Exit() {
            Application.Quit();
        }
    }
}
