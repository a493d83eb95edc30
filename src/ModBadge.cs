/*
 * Shows a small textured quad above the head of each remote, non-bot character whose Photon owner
 * advertises a true boolean custom property under Key. It also advertises that property for the
 * local player while the owning plugin is active and in a room. Attach loads the icon and builds
 * the shared material and quad mesh, and disables the component if any step fails. Update runs at
 * most every half second: it syncs the advertisement, then adds or removes badges so each eligible
 * character has exactly one. LateUpdate then places each badge relative to the main camera, and
 * OnDisable and OnDestroy withdraw the property, destroy the badges and free the shared assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace EntitiesPlus
{
    /// <summary>
    /// Lightweight world-space indicator for players who have this mod loaded.
    /// This deliberately does not add a UI Button.
    /// </summary>
    public sealed class ModBadge : MonoBehaviour
    {
        private const string Key = "callara.mod.entitiesplus"; private const int Slot = 0;
        /// <summary>
        /// Holds one badge per character; Update drops an entry once the character stops
        /// qualifying, including after it is destroyed, since Eligible fails on a destroyed object.
        /// </summary>
        private readonly Dictionary<Character, GameObject> badges = new Dictionary<Character, GameObject>();
        private BaseUnityPlugin owner; private float nextScan;
        private Material material; private Texture2D texture; private Mesh mesh;

        public static void Attach(BaseUnityPlugin plugin)
        {
            var badge = plugin.gameObject.AddComponent<ModBadge>(); badge.owner = plugin;
            try {
                var root = Path.GetDirectoryName(plugin.Info.Location);
                // Tries icon.png beside the plugin assembly first, then in its assets subfolder;
                // if neither exists, ReadAllBytes throws and the catch disables the component.
                var path = Path.Combine(root, "icon.png"); if (!File.Exists(path)) path = Path.Combine(root, "assets", "icon.png");
                badge.texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(badge.texture, File.ReadAllBytes(path))) throw new InvalidOperationException("Invalid logo image.");
                var shader = Shader.Find("Sprites/Default"); if (!shader) shader = Shader.Find("Unlit/Transparent");
                if (!shader) throw new InvalidOperationException("Logo shader unavailable.");
                badge.material = new Material(shader); badge.material.mainTexture = badge.texture;
                badge.mesh = new Mesh(); badge.mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
                // Two triangles cover the unit quad, with UVs spanning the whole texture.
                badge.mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white }; badge.mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }; badge.mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                badge.mesh.RecalculateBounds();
            }
            catch (Exception e) { Debug.LogWarning("EntitiesPlus badges: " + e.Message); badge.enabled = false; }
        }

        /// <summary>
        /// Only a stored bool true counts; a missing key, a false or a value of another type reads
        /// as absent.
        /// </summary>
        private static bool Present(Photon.Realtime.Player player) { if (player == null) return false; return player.CustomProperties.TryGetValue(Key, out var v) && v is bool b && b; }
        private void Advertise(bool value)
        {
            var local = PhotonNetwork.LocalPlayer; if (local == null) return;
            if (value == Present(local)) return;
            // Sending null for false removes the property instead of storing false; the check
            // above avoids resending an unchanged value on every scan.
            local.SetCustomProperties(new Hashtable { { Key, value ? (object)true : null } });
        }

        private void Update()
        {
            // Throttles the scan to twice a second of real time, so a changed time scale does not
            // affect it.
            if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + .5f;
            bool active = owner && owner.isActiveAndEnabled && PhotonNetwork.InRoom; Advertise(active);
            var stale = new List<Character>();
            foreach (var pair in badges) if (!active || !Eligible(pair.Key)) { if (pair.Value) Destroy(pair.Value); stale.Add(pair.Key); }
            foreach (var c in stale) badges.Remove(c);
            if (!active || !material || !mesh) return;
            foreach (var c in Character.AllCharacters)
                if (Eligible(c) && !badges.ContainsKey(c))
                {
                    var b = new GameObject("EntitiesPlus ownership logo"); b.transform.SetParent(c.transform, false); b.transform.localScale = Vector3.one;
                    b.AddComponent<MeshFilter>().sharedMesh = mesh; var r = b.AddComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                    badges.Add(c, b);
                }
        }
        private static bool Eligible(Character c) { return c && !c.IsLocal && !c.isBot && c.photonView && !c.photonView.IsMine && Present(c.photonView.Owner); }
        private void LateUpdate()
        {
            var camera = Camera.main;
            foreach (var pair in badges)
            {
                var c = pair.Key; var b = pair.Value; if (!c || !b) continue;
                // With no main camera or no head reference the badge is only hidden; it is removed
                // at the next scan if the character no longer qualifies.
                bool show = camera && Eligible(c) && c.refs != null && c.refs.head; b.SetActive(show); if (!show) continue;
                b.transform.position = c.refs.head.transform.position + Vector3.up * .55f + camera.transform.right * (-.26f);
                b.transform.rotation = camera.transform.rotation; b.transform.localScale = Vector3.one;
                // Local scale is reset first, so the world scale read back comes from the parents
                // alone; dividing it out keeps the badge 0.22 world units wide and tall (a parent
                // scaled 2 gives a local 0.11), and the .001 floor avoids dividing by zero.
                var s = b.transform.lossyScale; b.transform.localScale = new Vector3(.22f / Mathf.Max(.001f, Mathf.Abs(s.x)), .22f / Mathf.Max(.001f, Mathf.Abs(s.y)), 1f);
            }
        }
        private void OnDisable()
        {
            Advertise(false);
            foreach (var pair in badges) if (pair.Value) Destroy(pair.Value); badges.Clear();
        }
        /// <summary>
        /// Calls OnDisable first to withdraw the advertisement and clear the badges, then frees the
        /// material, texture and mesh created in Attach.
        /// </summary>
        private void OnDestroy() { OnDisable(); if (material) Destroy(material); if (texture) Destroy(texture); if (mesh) Destroy(mesh); }
    }
}
