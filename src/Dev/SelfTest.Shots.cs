/*
 * Screenshot and probe helpers for a self-test behaviour. The capture coroutines share one
 * pattern: pose the camera or view, wait frames so the change is rendered, call ScreenCapture at
 * end of frame into _out, then wait two more frames before restoring state. The static helpers
 * find newly spawned components, test spawn points through a private game method, gather flying
 * projectiles and count quiver-fitting ammunition. The nested classes at the end only hold
 * per-run measurements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using FeelGood.Quiver;
using Object = UnityEngine.Object;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // camera shot from a fixed pose: the game camera, the HUD and (unless hud) the player's body
        // are put aside for the capture, then restored
        private IEnumerator MainShot(string name, Pose pose, float fov = 45f, bool hud = false)
        {
            var cam = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            // Nothing has been changed yet on this early exit, so nothing needs restoring.
            if (cam == null) { Note("mainshot: no camera"); yield break; }
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = !hud;
            var body = !hud && Player.m_localPlayer != null ? Player.m_localPlayer.m_visual : null;
            if (body != null) body.SetActive(false);
            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var old = cam.fieldOfView;
            cam.fieldOfView = fov;
            // Two frames let the new pose, field of view and hidden objects reach a rendered frame
            // before the capture.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
            // Restoring follows the two trailing frames, so the frame being captured still uses
            // the shot's settings.
            cam.fieldOfView = old;
            if (body != null) body.SetActive(true);
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        private IEnumerator HudShot(string name, Player p, Vector3 lookAt, float seconds = 1.2f)
        {
            // keep setting the look direction for a while so the view settles on the target
            float until = Time.realtimeSinceStartup + seconds;
            // Real time is used, so the wait still ends if game time is paused or scaled.
            while (Time.realtimeSinceStartup < until)
            {
                var cam = Utils.GetMainCamera();
                // If there is no camera, the player's eye stands in as the origin of the look ray.
                var from = cam != null ? cam.transform.position : p.m_eye.position;
                var d = (lookAt - from).normalized;
                p.SetLookDir(d, 0f);
                // Pitch comes from the vertical part of the unit direction: d.y = 0.5 gives asin
                // 30°, so m_lookPitch = -30; a target level with the eye gives 0.
                p.m_lookPitch = -Mathf.Asin(d.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// A null string becomes the text "null", and each newline becomes '|' so the value fits on
        /// one report line.
        /// </summary>
        private static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');
        /// <summary>
        /// Newlines are flattened first, then any &lt;...&gt; tag is removed:
        /// "&lt;b&gt;Axe&lt;/b&gt;\nx" becomes "Axe|x".
        /// </summary>
        private static string Plain(string s) => s == null ? "null" : System.Text.RegularExpressions.Regex.Replace(Flat(s), "<[^>]+>", "");

        // "spawned" = not one that existed before, nearest = the new one the action just made
        private static T Newest<T>(Vector3 near, float r, Func<T, bool> where, HashSet<T> before) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(x => x != null && !before.Contains(x) && Vector3.Distance(x.transform.position, near) < r && where(x))
                .OrderBy(x => Vector3.Distance(x.transform.position, near)).FirstOrDefault();
        // `up` is a NUDGE above the snapped ground, not an altitude from it
        private static bool Spawnable(SpawnSystem ss, SpawnSystem.SpawnData data, Vector3 at, float up)
        {
            // Any height passed in is discarded: ground at 30 with up 0.5 tests y = 30.5.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + up;
            // IsSpawnPointGood is non-public, so it is found and invoked through reflection on
            // this SpawnSystem instance.
            var t = typeof(SpawnSystem).GetMethod("IsSpawnPointGood", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return (bool)t.Invoke(ss, new object[] { data, at });
        }
        private static int H(string prefab) => StringExtensionMethods.GetStableHashCode(prefab);
        private IEnumerator PlayerShot(string name, Player p)
        {
            var cam = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            if (cam == null) yield break;
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            // The camera aims at this point, 1.05 above the player's feet.
            var head = p.transform.position + Vector3.up * 1.05f;  // chest-level, so he's not mostly grass
            Note("shot " + name + ": player " + p.transform.position + ", visual " + p.m_visual.activeInHierarchy);
            // Camera sits in front of the player, a little right and up: a player at the origin
            // facing +z gives head (0, 1.05, 0) and camera (0.6, 1.2, 2.6), looking back at him.
            var cpos = head + p.transform.forward * 2.6f + p.transform.right * 0.6f + Vector3.up * 0.15f;
            cam.transform.SetPositionAndRotation(cpos, Quaternion.LookRotation(head - cpos));
            var old = cam.fieldOfView;
            cam.fieldOfView = 45f;
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
            cam.fieldOfView = old;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        private IEnumerator UiShot(string name)
        {
            // The UI is captured as it is; only one frame passes before the end-of-frame capture.
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;   // let the async ReadPixels finish before we move on
            yield return null;
        }

        // what the icon IS, not what the inventory grid did with it: blit the sprite's texture and
        // save it as a png named after `name`
        private void SaveIcon(Sprite sp, string name)
        {
            if (sp == null) return;
            var src = sp.texture;
            // Blitting through a temporary render texture lets the pixels be read back even when
            // the source texture itself cannot be read on the CPU.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0);
            Graphics.Blit(src, rt);
            // The active render texture is saved and put back after ReadPixels, so other rendering
            // is left as it was.
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            t.Apply();
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(Path.Combine(_out, name + ".png"), t.EncodeToPNG());
        }

        /// <summary>
        /// Camp positions keyed by an int.
        /// </summary>
        private readonly Dictionary<int, Vector3> _campAt = new Dictionary<int, Vector3>();
        private GameObject[] _campFires = new GameObject[0];
        private readonly List<string> _report = new List<string>();
        private readonly List<GameObject> _fishSpawned = new List<GameObject>();
        private readonly List<GameObject> _fScene = new List<GameObject>();
        private string _cutsceneResult = "";

        /// <summary>
        /// Creature prefab names used for follow runs.
        /// </summary>
        private static readonly string[] FollowCreatures = { "Wolf", "Boar", "Lox", "Asksvin", "Skeleton_Friendly" };
        private static readonly Dictionary<WearNTear, float> s_bsHits = new Dictionary<WearNTear, float>();  // ball_stone damage per structure this frame
        private static readonly string[] FormName = { "post", "obelisk", "chest" };
        /// <summary>
        /// Looks up a prefab by name in ZNetScene and returns its Piece component.
        /// </summary>
        internal static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        private static void Flying(HashSet<Projectile> seen)
        {
            // With no seen collection this does nothing; otherwise every Projectile currently in
            // the scene is added to it.
            if (seen == null) return;
            foreach (var pr in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) seen.Add(pr);
        }
        private static int Fitting(Inventory inv)
        {
            // Adds the stack sizes of all inventory items that QuiverStore.Fits accepts: stacks of
            // 20 and 35 give 55.
            int count = 0;
            foreach (var i in inv.GetAllItems()) if (QuiverStore.Fits(i)) count += i.m_stack;
            return count;
        }

        private class Worn { public string Prefab; public int Slot; }
        /// <summary>
        /// Yaw is the heading of Out in degrees: Out = (1, 0, 0) gives 90.
        /// </summary>
        private struct Shore { public Vector3 Stand, Out; public float Yaw => Quaternion.LookRotation(Out).eulerAngles.y; }

        private sealed class FRun { public string Creature, Gait; public bool Mod; public float PlayerSpeed, CreatureSpeed, Gap0, GapEnd, JitP95, JitMax, YawRev, AnimStep;
            /// <summary>
            /// AnimErr starts at -1 and MaxRatio at 1 until a run sets them.
            /// </summary>
            public float AnimErr = -1, MaxRatio = 1; public string Split = ""; public bool Fast; public float FastSpeed; }
        private sealed class Reeled { public float Seconds, Stamina; public bool Caught; public float Left; public float FloatShake, FishShake, LagMean, LagMax, Chatter; }
        private sealed class OkStat { public int Tris; public readonly List<(float a, float px, float tex, bool wide, int dir)> T = new List<(float a, float px, float tex, bool wide, int dir)>(); public string Tex = ""; }
        private sealed class StabItem { public string Name; public GameObject Go; public Vector3 Pos; public float Health; public WearNTear Wnt; public bool Ground; public StabItem Lower; }
    }
}
