/*
 * Draws an IMGUI window that shows where the player stands with their bag and offers open and
 * recovery buttons that call back into the mod. Open turns off camera look through GameBridge, and
 * Draw keeps look off and the cursor free on every GUI pass while the window is open. Close only
 * queues the return of look and cursor; TickRestore, called every update, applies it once
 * GameBridge reports gameplay keys usable again, so they are not handed back while another menu
 * still blocks them. Timed status messages appear under the state text.
 */
using QuantumStorage.Core;
using UnityEngine;

namespace QuantumStorage;

internal sealed class PurchasePanel
{
    private readonly QuantumStorageMod _mod;

    private bool _open;

    private Rect _rect = new Rect(60f, 90f, 440f, 350f);

    private GUIStyle _wrap;

    private GUIStyle _title;

    private string _status = "";

    private float _statusUntil;

    /// <summary>
    /// True only when this panel's own SetLook(false) reported success; only then does Close queue
    /// look to be turned back on.
    /// </summary>
    private bool _lookLocked;

    /// <summary>
    /// Set by Close when look must be given back; cleared by TickRestore once it has done so.
    /// </summary>
    private bool _restoreLook;

    /// <summary>
    /// Set by every real Close, because Draw frees the cursor whether or not look was locked.
    /// </summary>
    private bool _restoreCursor;

    internal bool IsOpen => _open;

    internal PurchasePanel(QuantumStorageMod mod)
    {
        _mod = mod;
    }

    internal void Open()
    {
        _open = true;
        // Remembers whether the look lock took, so the panel never re-enables look it did not
        // disable.
        _lookLocked = GameBridge.SetLook(false);
        // Opening clears any restore still pending from an earlier Close, so the next TickRestore
        // cannot lock the cursor under the open window.
        _restoreLook = false;
        _restoreCursor = false;
        QuantumStorageMod.Log("bag panel opened.");
    }

    internal void Close()
    {
        if (!_open)
        {
            return;
        }
        _open = false;
        if (_lookLocked)
        {
            _lookLocked = false;
            _restoreLook = true;
        }
        _restoreCursor = true;
    }

    internal void TickRestore()
    {
        if (!_restoreLook && !_restoreCursor)
        {
            return;
        }
        // While another UI blocks gameplay keys, the flags stay set and the restore is retried on
        // the next update.
        if (!GameBridge.CanUseGameplayKey())
        {
            return;
        }
        if (_restoreLook)
        {
            GameBridge.SetLook(true);
            _restoreLook = false;
        }
        if (_restoreCursor)
        {
            RestoreCursor();
            _restoreCursor = false;
        }
    }

    internal void Status(string message)
    {
        _status = message ?? "";
        // Messages expire seven unscaled seconds later, so they still time out while game time is
        // paused.
        _statusUntil = Time.unscaledTime + 7f;
    }

    internal void Draw()
    {
        if (!_open || !GameBridge.InGame())
        {
            return;
        }
        // Reapplied on every GUI pass so look stays off for as long as the window is drawn.
        if (_lookLocked)
        {
            GameBridge.SetLook(false);
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Lower GUI depth draws on top, so the panel sits above GUI drawn at higher depth.
        GUI.depth = -100;
        GUILayout.BeginArea(_rect, "QUANTUM STORAGE", GUI.skin.window);
        DrawWindow();
        GUILayout.EndArea();
    }

    private void DrawWindow()
    {
        // Styles are built on the first draw, because GUI.skin is only usable during GUI calls.
        if (_wrap == null)
        {
            _wrap = new GUIStyle(GUI.skin.label);
            _wrap.wordWrap = true;
            _wrap.richText = false;
            _title = new GUIStyle(GUI.skin.label);
            _title.fontStyle = FontStyle.Bold;
            _title.fontSize = 15;
        }
        GUILayout.Space(4f);
        GUILayout.Label("ONE PURPLE BACKPACK. ONE OWNER.", _title, null);
        GUILayout.Label("Buy it at the hardware store from Bagman I. Then place it in the world and press B to open it from anywhere. Each player must buy their own.", _wrap, null);
        GUILayout.Space(8f);
        // The branches are tested in order: no record yet, not bought, bound and present, bound
        // but missing, carried but not placed, some bag in the world but none bound, and finally
        // nothing found at all, which offers recovery just like a missing bound bag.
        PlayerBag bag = _mod.CurrentBag;
        if (bag == null)
        {
            GUILayout.Label("Waiting for the save to finish loading...", _wrap, null);
        }
        else if (!bag.Bought)
        {
            GUILayout.Label("Price: $" + Mathf.RoundToInt(_mod.Price), _wrap, null);
            GUILayout.Label("The backpack is on the hardware store shelf when you reach Bagman I. Buy it from the shop, then place it with the normal build menu. The first bag you place is bound to you.", _wrap, null);
        }
        else if (bag.HasPlacedBag && _mod.BoundBagPresent)
        {
            GUILayout.Label("Bound bag: " + (string.IsNullOrEmpty(bag.Label) ? "yours" : bag.Label), _wrap, null);
            if (GUILayout.Button("OPEN BACKPACK", new GUILayoutOption[] { GUILayout.Height(40f) }))
            {
                _mod.OpenBoundBag();
            }
            GUILayout.Label("You can also press B anywhere in the world.", _wrap, null);
        }
        else if (bag.HasPlacedBag)
        {
            GUILayout.Label("Your bound backpack is not in this world.", _wrap, null);
            if (GUILayout.Button("RECOVER LOST BACKPACK", new GUILayoutOption[] { GUILayout.Height(38f) }))
            {
                _mod.RecoverBackpack();
            }
            GUILayout.Label("Recovery is free because this player already paid for one bag.", _wrap, null);
        }
        else if (_mod.HasBagInInventory())
        {
            GUILayout.Label("You own the backpack. Place it with the normal build menu, then press B near it to bind it.", _wrap, null);
        }
        else if (_mod.HasWorldBag)
        {
            GUILayout.Label("A Quantum Backpack is in the world. Stand close to yours and press B to bind it.", _wrap, null);
        }
        else
        {
            GUILayout.Label("No placed backpack and no backpack in your inventory were found.", _wrap, null);
            if (GUILayout.Button("RECOVER LOST BACKPACK", new GUILayoutOption[] { GUILayout.Height(38f) }))
            {
                _mod.RecoverBackpack();
            }
            GUILayout.Label("Recovery is free because this player already paid for one bag.", _wrap, null);
        }
        // A message is shown only while it is non-empty and has not reached its expiry time.
        if (!string.IsNullOrEmpty(_status) && Time.unscaledTime < _statusUntil)
        {
            GUILayout.Space(6f);
            GUILayout.Label(_status, _wrap, null);
        }
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("CLOSE", new GUILayoutOption[] { GUILayout.Height(30f) }))
        {
            Close();
        }
    }

    /// <summary>
    /// Any exception from the cursor calls is discarded, and TickRestore still clears its flag
    /// afterwards, so a failed attempt is not retried.
    /// </summary>
    private static void RestoreCursor()
    {
        try
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        catch
        {
        }
    }
}
