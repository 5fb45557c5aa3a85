using System.Reflection;
using GooOnline;
using UnityEngine;
using VelviRix.Lighting;
using Xunit;

namespace Tests {
	/// <summary>
	/// Job 18: slime rendering, the billboard and light adaption.
	/// </summary>
	public class RenderingTests {
		[Fact]
		public void SlimesAreDrawnWithColourMatrixAndQualityAndTheHiddenSkipped() {
			World.Offline();
			Game.game.LoadOnlineGooDrop(0, 1f, 0.5f, 1f, 0.5f, false);
			World.Host.Wait(0.1f);
			Player player = Player.player;
			PlayerEffectRenderer r = PlayerEffectRenderer.playerEffectRenderer;
			GooDrop drop = Game.game.GetGooDrop(0);
			// Mesh index 2 draws the player and mesh index 1 the drop, each with its own colour
			// and local-to-world matrix.
			Assert.Contains(Graphics.Drawn, d => d.mesh == r.playerEffectMeshes[2] && d.color.Equals(player.color) && d.matrix.Equals(player.mtransform.localToWorldMatrix));
			Assert.Contains(Graphics.Drawn, d => d.mesh == r.playerEffectMeshes[1] && d.color.Equals(drop.color) && d.matrix.Equals(drop.mtransform.localToWorldMatrix));
			// With zoom at zero the player's matrix no longer appears among the draws, while the
			// drop is still drawn.
			player.zoom = 0f;
			World.Host.Frame();
			Assert.DoesNotContain(Graphics.Drawn, d => d.matrix.Equals(player.mtransform.localToWorldMatrix));
			Assert.Contains(Graphics.Drawn, d => d.color.Equals(drop.color));
		}

		[Fact]
		public void BillboardFacesAwayFromTheCamera() {
			World.Offline();
			Game.game.LoadOnlinePlayer(3, "Ann", Color.white, 0.1f);
			World.Host.Frame();
			// Under a turned parent it still faces away from the camera.
			Game.game.GetOnlinePlayer(3).transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
			World.Host.Wait(0.1f);
			Transform plate = null;
			foreach (Transform child in Game.game.GetOnlinePlayer(3).transform) {
				// Keeps the last child that carries a Billboard; plate stays null if no child
				// does.
				plate = child.GetComponent<Billboard>() != null ? child : plate;
			}
			Vector3 expected = (plate.position - Camera.allCameras[0].transform.position).normalized;
			// Facing away means forward points from the camera toward the plate; the 1e-3
			// tolerance absorbs float error.
			Assert.True(Vector3.Distance(expected, plate.forward) < 1e-3f);
		}

		[Fact]
		public void LightAdaptionFollowsTheFramesBrightness() {
			World.Offline();
			Camera cam = Camera.allCameras[0];
			LightAdaption light = cam.GetComponent<LightAdaption>();
			// The adapted brightness is private, so it is read by reflection as a Vector3 and only
			// its x is compared.
			FieldInfo brightness = typeof(LightAdaption).GetField("brightness", BindingFlags.NonPublic | BindingFlags.Instance);
			cam.backgroundColor = Color.white;
			World.Host.Wait(0.5f);
			float up = ((Vector3)brightness.GetValue(light)).x;
			// Half a second on a white background must lift x above 0.501.
			Assert.True(up > 0.501f, "brightness " + up);
			cam.backgroundColor = Color.black;
			World.Host.Wait(0.5f);
			Assert.True(((Vector3)brightness.GetValue(light)).x < up);
		}
	}
}
