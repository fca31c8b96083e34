/*
 * Creates and registers the Quantum Backpack item definition by copying a built-in storage closet
 * definition and giving the copy its own ID, name, description, price, rank requirement and a
 * purple icon drawn in code. EnsureRegistered is meant to be polled: it returns true at once while
 * the cached definition is still in the registry, and otherwise retries at most every 2 seconds.
 * Before cloning, it reuses a definition already registered under the same ID. Ready and
 * Definition expose the cached result, and GetIcon builds the sprite once and keeps it for later
 * registrations.
 */
using System;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;

namespace QuantumStorage
{
    /// <summary>
    /// Registers the Quantum Backpack definition.
    ///
    /// Rather than building a storage item by hand, the mod clones a native storage
    /// closet's definition wholesale and rewrites the identity: new ID, name, price.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Cached registered definition; null until registration succeeds, and null again once the
        /// registry stops listing it.
        /// </summary>
        private static BuildableItemDefinition _definition;
        private static Sprite _icon;
        private static float _nextAttempt;
        /// <summary>
        /// Keeps the missing-template message to a single log line, however many retries fail.
        /// </summary>
        private static bool _warned;

        internal static bool Ready => _definition != null;
        internal static BuildableItemDefinition Definition => _definition;

        internal static bool EnsureRegistered()
        {
            // A cached definition is dropped when the registry no longer has the ID or the check
            // throws, and registration starts over.
            if (_definition != null) { try { if (Registry.ItemExists("quantum_backpack")) return true; } catch { } _definition = null; }
            if (Time.unscaledTime < _nextAttempt) return false;
            // The deadline is set before trying, so any failed attempt, thrown or not, waits 2
            // seconds before the next one.
            _nextAttempt = Time.unscaledTime + 2.0f;

            try
            {
                // A previous load may have left the clone registered.
                if (Registry.ItemExists("quantum_backpack"))
                {
                    ItemDefinition existing = Registry.GetItem("quantum_backpack");
                    BuildableItemDefinition cast = existing != null ? existing.TryCast<BuildableItemDefinition>() : null;
                    if (cast != null)
                    {
                        _definition = cast;
                        QuantumStorageMod.Log("using the already-registered quantum_backpack.");
                        return true;
                    }
                }

                BuildableItemDefinition template = FindTemplate();
                if (template == null)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        QuantumStorageMod.Log("no native storage closet was found to clone yet; retrying.");
                    }
                    return false;
                }

                // Instantiate copies the template asset, so the changes below touch only the copy
                // and not the closet definition it came from.
                BuildableItemDefinition clone = UnityEngine.Object.Instantiate(template).TryCast<BuildableItemDefinition>();
                if (clone == null) return false;

                clone.name = "QuantumBackpackDefinition";
                clone.ID = "quantum_backpack";
                clone.Name = "Quantum Backpack";
                clone.Description = "A purple backpack that folds space. Place one in the world, then press B to open it from anywhere. One per player.";
                clone.BasePurchasePrice = 7500f;
                clone.StackLimit = 1;
                clone.RequiresLevelToPurchase = true;
                clone.RequiredRank = new FullRank(ERank.Bagman, 1);
                clone.AvailableInDemo = true;
                clone.Icon = GetIcon();
                // DontUnloadUnusedAsset keeps the copy from being freed by Unity's unused-asset
                // cleanup while nothing references it.
                clone.hideFlags = HideFlags.DontUnloadUnusedAsset;

                Registry registry = Singleton<Registry>.Instance;
                if (registry == null) return false;
                registry.AddToRegistry(clone);

                // The definition is read back from the registry, and that result is cached rather
                // than the local clone.
                ItemDefinition registered = Registry.GetItem("quantum_backpack");
                BuildableItemDefinition registeredCast = registered != null ? registered.TryCast<BuildableItemDefinition>() : null;
                if (registeredCast == null)
                {
                    QuantumStorageMod.Log("the registry did not return the cloned backpack definition.");
                    return false;
                }
                _definition = registeredCast;
                QuantumStorageMod.Log("registered quantum_backpack from " + template.ID + ".");
                return true;
            }
            catch (Exception ex)
            {
                QuantumStorageMod.Log("catalog registration failed: " + ex.Message);
                return false;
            }
        }

        private static BuildableItemDefinition FindTemplate()
        {
            // The first native storage closet with a built item is used as the template.
            string[] candidates = new[] { "smallstoragecloset", "mediumstoragecloset", "largestoragecloset" };
            // Candidates are tried in order, smallest first; a lookup that throws just moves on to
            // the next one.
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    if (!Registry.ItemExists(candidates[i])) continue;
                    ItemDefinition def = Registry.GetItem(candidates[i]);
                    BuildableItemDefinition bi = def != null ? def.TryCast<BuildableItemDefinition>() : null;
                    // A definition without a built item is skipped.
                    if (bi != null && bi.BuiltItem != null) return bi;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Purple backpack icon rendered in code, so no art file ships alongside the mod.</summary>
        private static Sprite GetIcon()
        {
            // Built once; later calls reuse the same sprite.
            if (_icon != null) return _icon;

            const int Size = 128;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "QuantumBackpackIcon";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color32[] pixels = new Color32[Size * Size];
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 body = new Color32(126, 55, 224, 255);
            Color32 dark = new Color32(70, 24, 145, 255);
            Color32 trim = new Color32(179, 122, 255, 255);
            Color32 glow = new Color32(224, 196, 255, 255);

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Color32 c = clear;

                    // A rounded body that fills most of the icon.
                    int left = 28, right = 100, bottom = 22, top = 104;
                    // The body is a rounded rectangle: each pixel inside the 28..100 by 22..104
                    // box is clamped to the box shrunk by 12 and kept only if it lies within 12
                    // pixels of that point. At corner (28,22) the clamp gives (40,34), and
                    // 12²+12²=288 exceeds 144, so the corner stays transparent.
                    if (x >= left && x <= right && y >= bottom && y <= top)
                    {
                        int nx = x < left + 12 ? left + 12 : (x > right - 12 ? right - 12 : x);
                        int ny = y < bottom + 12 ? bottom + 12 : (y > top - 12 ? top - 12 : y);
                        int dx = x - nx, dy = y - ny;
                        if (dx * dx + dy * dy <= 12 * 12)
                        {
                            c = body;
                            // A wide shadowed band across the front.
                            if (y > 38 && y < 68) c = dark;
                            // A trim band above it.
                            if (y >= 68 && y < 76) c = trim;
                            // A small trimmed pocket.
                            if (x >= 54 && x <= 74 && y >= 12 && y <= 36) c = trim;
                        }
                    }

                    // Two straps down the sides.
                    if ((x >= 16 && x <= 27 && y >= 34 && y <= 92) || (x >= 101 && x <= 112 && y >= 34 && y <= 92)) c = dark;

                    // A small bright glow in the middle of the panel.
                    int cx = x - 64, cy = y - 52;
                    // A disc of radius 4 around (64,52), drawn last so it overrides the dark band
                    // it sits in.
                    if (cx * cx + cy * cy <= 16) c = glow;

                    // Stored row by row with y as the row; Unity's SetPixels32 puts row 0 at the
                    // bottom, so small y values form the lower part of the icon.
                    pixels[y * Size + x] = c;
                }
            }

            tex.SetPixels32(pixels);
            // Uploads the pixels with no mipmaps and keeps the texture readable.
            tex.Apply(false, false);

            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            _icon = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            _icon.name = "QuantumBackpackIcon";
            _icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _icon;
        }
    }
}
