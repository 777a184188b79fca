/*
 * Pins the camera's open trade menu to the trader it was opened for, and logs trader-menu
 * diagnostics during network play. Hold and AfterWillRender both compare the camera's current
 * trader with TrackerTrader.currentTrader. Sample and AfterWillRender keep the last state they
 * logged in static fields, so a line is written only when that state changes. LogRefreshFault
 * reports the first null or missing asset it finds in the open menu's data. All of them name a
 * trader by the text SyncText returns.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Together;

internal static class TraderPinLog {
    /// <summary>
    /// Sample's last logged state. haveSample is false until the first call, so the first sample
    /// always gets past the repeat check.
    /// </summary>
    private static string lastId = "";
    private static bool lastMenu;
    private static bool haveSample;
    /// <summary>
    /// AfterWillRender's last logged mismatch. The flag is cleared when the painted and opened
    /// traders match again, so a repeat of the same pair is logged once more after that.
    /// </summary>
    private static bool haveMismatch;
    private static string lastPainted = "";
    private static string lastOpened = "";
    /// <summary>
    /// Static and never reset here, so Hold logs its null-trader error at most once per process.
    /// </summary>
    private static bool loggedMiss;

    /// <summary>
    /// Yields "0" for a null trader and "none" when no sync info is found; otherwise it yields the
    /// syncId as text. The registry is tried first, with the TrackerTrader component's si as the
    /// fallback.
    /// </summary>
    private static string SyncText(TraderScript trader)
    {
        if (trader == null)
            return "0";
        // The null check also covers a registry hit whose info is null, so that case falls through
        // to the tracker too.
        if (!NetObjectRegistry.TryGetSyncInfo(trader.gameObject, out SyncInfo si) ||
                si == null) {
            TrackerTrader tracker = trader.GetComponent<TrackerTrader>();
            if (tracker != null && tracker.si != null)
                si = tracker.si;
        }
        return si == null ? "none" : si.syncId.ToString();
    }

    /// While the trade menu is open, the camera's current trader is
    /// pinned to the trader the menu was opened for.
    internal static void Hold(PlayerCamera cam)
    {
        if (!Net.IsRunning || cam == null || cam.tradeMenu == null ||
                !cam.tradeMenu.activeSelf)
            return;
        TraderScript held = TrackerTrader.currentTrader;
        if (held == null) {
            if (!loggedMiss) {
                loggedMiss = true;
                log.error("[traderpin] hold missed, opened trader is null");
            }
            return;
        }
        // Written on every call while the menu is open, so any other assignment to currentTrader
        // is overwritten on the next Hold.
        cam.currentTrader = held;
    }

    internal static void Sample(string site)
    {
        if (!Net.IsRunning || PlayerCamera.main == null)
            return;
        string id = SyncText(PlayerCamera.main.currentTrader);
        bool inMenu = CasualtiesTogetherUtils.Util.IsInTradingMenu();
        // The call site is not part of the key. If two sites both see sync=12 with the menu
        // closed, only the first of them logs.
        if (haveSample && id == lastId && inMenu == lastMenu)
            return;
        // The state is recorded even when verbose is off. Turning verbose on later logs nothing
        // until the id or menu state changes.
        haveSample = true;
        lastId = id;
        lastMenu = inMenu;
        if (log.verbose)
            log.l("[traderpin] " + site + " sync=" + id +
                " menu=" + (inMenu ? 1 : 0));
    }

    /// Logs once per change when the trader painting the open menu is not
    /// the trader the menu was opened for.
    internal static void AfterWillRender(TraderScript writer)
    {
        if (!Net.IsRunning || PlayerCamera.main == null)
            return;
        // Only a render by the camera's own current trader, while the trading menu is open, is
        // checked.
        if (PlayerCamera.main.currentTrader != writer ||
                !CasualtiesTogetherUtils.Util.IsInTradingMenu())
            return;
        string painted = SyncText(writer);
        string opened = SyncText(TrackerTrader.currentTrader);
        if (painted == opened) {
            haveMismatch = false;
            return;
        }
        // For example, painted=7 and opened=3 logs once, and later frames with the same pair are
        // skipped. Painted=7 and opened=4 logs again.
        if (haveMismatch && painted == lastPainted && opened == lastOpened)
            return;
        haveMismatch = true;
        lastPainted = painted;
        lastOpened = opened;
        if (log.verbose)
            log.l("[traderpin] willrender painted=" + painted + " opened=" + opened);
    }

    /// Turns the first null left in the open trade menu's data into one
    /// named log line.
    internal static void LogRefreshFault(PlayerCamera cam)
    {
        // The checks run in a fixed order and each one returns after logging, so a call writes at
        // most one line.
        if (cam == null || cam.tradeMenu == null || !cam.tradeMenu.activeSelf)
            return;
        TraderScript trader = cam.currentTrader;
        if (trader == null) {
            log.error("[traderui] refresh currentTrader=null menu=open");
            return;
        }
        string id = SyncText(trader);
        if (trader.items == null) {
            log.error("[traderui] refresh sync=" + id + " items=null");
            return;
        }
        if (trader.collapsedCategories == null) {
            log.error("[traderui] refresh sync=" + id + " collapsedCategories=null" +
                " items=" + trader.items.Count);
            return;
        }
        if (cam.traderInventory == null) {
            log.error("[traderui] refresh sync=" + id + " traderInventory=null" +
                " items=" + trader.items.Count);
            return;
        }
        // Each item is checked in this order: null entry, empty id, Resources.Load prefab,
        // SpriteRenderer and sprite, texture, and then Item.GetItem. Only the first failing item
        // is reported.
        for (int i = 0; i < trader.items.Count; i++) {
            if (trader.items[i] == null) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "]=null");
                return;
            }
            TraderItem next = trader.items[i];
            if (String.IsNullOrEmpty(next.id)) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "] id empty");
                return;
            }
            GameObject prefab = Resources.Load(next.id) as GameObject;
            if (prefab == null) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "] id=" +
                    next.id + " prefab=null");
                return;
            }
            SpriteRenderer sr = prefab.GetComponent<SpriteRenderer>();
            if (sr == null || sr.sprite == null) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "] id=" +
                    next.id + " sprite=null");
                return;
            }
            if (sr.sprite.texture == null) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "] id=" +
                    next.id + " texture=null");
                return;
            }
            if (Item.GetItem(next.id) == null) {
                log.error("[traderui] refresh sync=" + id + " items[" + i + "] id=" +
                    next.id + " iteminfo=null");
                return;
            }
        }
    }
}
