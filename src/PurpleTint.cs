/*
 * Colors Quantum Backpack renderers purple, either for one placed bag or for every BuildableItem
 * whose item definition ID is quantum_backpack. The color is written as per-renderer property
 * overrides through one shared MaterialPropertyBlock, so the shared materials are left unchanged
 * and other objects that use them keep their look.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace QuantumStorage;

internal static class PurpleTint
{
    private static readonly Color Purple = new Color(0.56f, 0.2f, 0.92f, 1f);

    /// <summary>
    /// The block and the three shader property IDs are created together on first use and reused for
    /// every renderer afterwards.
    /// </summary>
    private static MaterialPropertyBlock _block;

    private static int _baseColor;

    private static int _color;

    private static int _mainColor;

    internal static void Apply(PlaceableStorageEntity bag)
    {
        if (bag != null)
        {
            ApplyRenderers(bag.GetComponentsInChildren<Renderer>(true));
        }
    }

    internal static void ApplyGhosts()
    {
        try
        {
            // FindObjectsOfType returns only active objects, so inactive buildables are not
            // tinted; any failure in the scan is logged rather than thrown.
            foreach (BuildableItem bi in Object.FindObjectsOfType<BuildableItem>())
            {
                if (bi != null && bi.ItemInstance != null)
                {
                    ItemDefinition definition = bi.ItemInstance.Definition;
                    if (definition != null && definition.ID == "quantum_backpack")
                    {
                        ApplyRenderers(bi.GetComponentsInChildren<Renderer>(true));
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            QuantumStorageMod.Log("ghost tint failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads each renderer's current block first so its other overrides survive, then writes the
    /// same purple to three common shader color names; a shader without one of those properties is
    /// not affected by it. Renderers without a shared material are skipped, and a failure on one
    /// renderer does not stop the rest.
    /// </summary>
    private static void ApplyRenderers(Renderer[] renderers)
    {
        if (renderers == null || renderers.Length == 0)
        {
            return;
        }
        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
            _baseColor = Shader.PropertyToID("_BaseColor");
            _color = Shader.PropertyToID("_Color");
            _mainColor = Shader.PropertyToID("_MainColor");
        }
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r != null && r.sharedMaterial != null)
            {
                try
                {
                    r.GetPropertyBlock(_block);
                    _block.SetColor(_baseColor, Purple);
                    _block.SetColor(_color, Purple);
                    _block.SetColor(_mainColor, Purple);
                    r.SetPropertyBlock(_block);
                }
                catch
                {
                }
            }
        }
    }
}
