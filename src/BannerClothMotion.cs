/*
 * Feeds a shader-driven sway on banner cloth meshes. Start gives each matching cloth material slot
 * its own property block holding the mesh's vertical extent, then widens the renderer's bounds.
 * LateUpdate publishes up to sixteen player positions and heights as global shader values. The
 * player data is static and shared by all instances, so only the first instance to run LateUpdate
 * in a frame rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvdaRen;

// Drives the shader-based cloth sway on banners. Player positions are shared
// through global shader values, limited to a 16-player array.
public sealed class BannerClothMotion : MonoBehaviour
{
    /// <summary>
    /// Each entry packs a player's foot point in xyz and body height in w; entries at or beyond the
    /// published count are left over from earlier frames and are not cleared.
    /// </summary>
    private static readonly Vector4[] players = new Vector4[16];
    private static readonly int playerData = Shader.PropertyToID("_PeldevikClothPlayers");
    private static readonly int playerCount = Shader.PropertyToID("_PeldevikClothPlayerCount");
    private static readonly int enabledId = Shader.PropertyToID("_ClothEnabled");
    private static readonly int bottomId = Shader.PropertyToID("_ClothBottom");
    private static readonly int topId = Shader.PropertyToID("_ClothTop");
    // Several banner instances share this static player data. Update it once
    // per rendered frame so two banner scripts cannot overwrite each other.
    private static int lastFrame = -1;

    private void Start()
    {
        MaterialPropertyBlock properties = new MaterialPropertyBlock();
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers with this exact object name get cloth data; other renderers under the
            // banner are skipped.
            if (renderer.name != "Banner_Cloth") continue;
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            else if (renderer is MeshRenderer) { MeshFilter filter = renderer.GetComponent<MeshFilter>(); if (filter) mesh = filter.sharedMesh; }
            if (!mesh) continue;

            // Mesh bounds are in the mesh's local space, so _ClothBottom and _ClothTop are local
            // heights.
            Bounds bounds = mesh.bounds;
            bool assigned = false;
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // Slots whose material lacks _ClothEnabled are skipped, and a renderer with no
                // such slot also keeps its original bounds.
                if (!materials[i] || !materials[i].HasProperty(enabledId)) continue;
                properties.Clear();
                // Reading the slot's existing block first keeps any other per-slot overrides when
                // the block is written back.
                renderer.GetPropertyBlock(properties, i);
                properties.SetFloat(enabledId, 1f);
                properties.SetFloat(bottomId, bounds.min.y);
                properties.SetFloat(topId, bounds.max.y);
                renderer.SetPropertyBlock(properties, i);
                assigned = true;
            }
            if (!assigned) continue;

            // Expand the render bounds so the swaying cloth is not culled
            // while it is still visible.
            Vector3 scale = renderer.transform.lossyScale;
            // The margin is three world units turned into local units by dividing by the absolute
            // lossy scale, floored at 0.001 to avoid dividing by zero; with scale 2 on x the local
            // margin is 1.5, and Expand adds it to the size, half on each side.
            Vector3 margin = new Vector3(3f / Mathf.Max(Mathf.Abs(scale.x), 0.001f), 3f / Mathf.Max(Mathf.Abs(scale.y), 0.001f), 3f / Mathf.Max(Mathf.Abs(scale.z), 0.001f));
            bounds.Expand(margin);
            renderer.localBounds = bounds;
        }
    }

    private void LateUpdate()
    {
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        int count = 0;
        List<Player> playerList = Player.GetAllPlayers();
        // Distances are measured from the local player, or from the world origin when there is
        // none.
        Vector3 focus = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (Player player in playerList)
        {
            if (!player || !player.gameObject.activeInHierarchy) continue;
            Vector3 point = player.transform.position;
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            float height = 1.8f;
            // With a capsule, the point is the capsule's bottom centre and the height is its world
            // size; otherwise the transform position and 1.8 are used.
            if (capsule) { point = capsule.bounds.center; point.y = capsule.bounds.min.y; height = capsule.bounds.size.y; }

            int slot = count;
            // While fewer than sixteen are stored, the player takes the next slot and the count
            // grows.
            if (count == players.Length)
            {
                // The shader array is full.
                // Keep the nearest sixteen participating players.
                float farthest = -1f;
                slot = 0;
                for (int i = 0; i < count; i++)
                {
                    float distance = ((Vector3)players[i] - focus).sqrMagnitude;
                    if (distance > farthest) { farthest = distance; slot = i; }
                }
                // A newcomer replaces the farthest stored entry only when strictly nearer: with
                // stored squared distances up to 100 and a newcomer at 25, the slot holding 100 is
                // overwritten, while a newcomer at 100 or more is dropped.
                if ((point - focus).sqrMagnitude >= farthest) continue;
            }
            else count++;
            players[slot] = new Vector4(point.x, point.y, point.z, height);
        }
        // The whole array is sent every frame, and the count marks how many leading entries are
        // current.
        Shader.SetGlobalVectorArray(playerData, players);
        Shader.SetGlobalInt(playerCount, count);
    }
}
