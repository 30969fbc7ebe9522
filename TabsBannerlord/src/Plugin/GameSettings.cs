/*
 * Finds the game's interface state manager and its settings handler, opens the settings overlay
 * through that manager, and tracks the opened handler so callers can poll whether it is still
 * showing. AvailabilityReason returns an empty string when opening is possible and a player-facing
 * message otherwise. A successful check leaves the manager and handler cached, so Open can reuse
 * them straight away. After a cache miss, a new scene search runs at most once per second of
 * unscaled time. Close and Forget both stop tracking the handler, but only Close asks the overlay
 * to close.
 */
namespace TabsBannerlord.Plugin
{
    using System;
    using System.Linq;
    using GamepadUI.StateManager.Core;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>Opens the game's own settings overlay over an active campaign.</summary>
    internal static class GameSettings
    {
        /// <summary>
        /// Handler opened by Open; IsOpen and PopupOpen report only on this one, and Close or
        /// Forget clear it.
        /// </summary>
        static SettingsHandler _open;
        static UIStateManager.InterfaceStateManager _cachedManager;
        static SettingsHandler _cachedSettings;
        /// <summary>
        /// Unscaled time before which Find skips a fresh search; each search pushes it one second
        /// ahead, so a missing menu costs at most one scene scan per second.
        /// </summary>
        static float _nextSearch;

        public static bool IsOpen => _open != null
            && _open.State == UIState.OPENED;

        /// <summary>
        /// Empty result means Open may proceed; outside the campaign-map scene, or while loading,
        /// the map message wins before any search.
        /// </summary>
        public static string AvailabilityReason()
        {
            if (TABSSceneManager.IsLoading
                || !TABSSceneManager.IsInMainMenuScene())
                return "The game's settings are available on the campaign map.";

            UIStateManager.InterfaceStateManager manager;
            SettingsHandler settings;
            if (!Find(out manager, out settings))
            {
                return "The game's settings menu could not be found.";
            }

            return "";
        }

        static bool Find(
            out UIStateManager.InterfaceStateManager manager,
            out SettingsHandler settings)
        {
            // The cached pair is reused only while the manager's scene is still valid, so an
            // unloaded scene forces a new search.
            if (_cachedManager != null && _cachedSettings != null)
            {
                if (_cachedManager.gameObject.scene.IsValid())
                {
                    manager = _cachedManager;
                    settings = _cachedSettings;
                    return true;
                }
            }
            manager = null; settings = null;
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 1f;
            var found = Search(out manager, out settings);
            // A failed search clears the cache, so a destroyed handler is never handed back later.
            _cachedManager = found ? manager : null;
            _cachedSettings = found ? settings : null;
            return found;
        }

        static bool Search(
            out UIStateManager.InterfaceStateManager manager,
            out SettingsHandler settings)
        {
            // Takes the first manager that lives in a valid scene.
            manager = UnityEngine.Object
                .FindObjectsOfType<UIStateManager.InterfaceStateManager>()
                .FirstOrDefault(
                    m => m != null && m.gameObject.scene.IsValid());
            settings = null;
            if (manager == null) return false;
            try { settings = manager.GetUIComponent<SettingsHandler>(); }
            catch (Exception) { settings = null; }
            if (settings == null)
            {
                // Do not use GetUIComponentWithInitiator on a live UIStateManager
                // without primary/selected data; Initiate throws NullReferenceException
                // in MakeUIupdates (observed in modded TABS 1.2.8).
                var scene = manager.gameObject.scene;
                // FindObjectsOfTypeAll also returns inactive handlers; the scene check keeps only
                // one that belongs with the chosen manager.
                settings = Resources
                    .FindObjectsOfTypeAll<SettingsHandler>()
                    .FirstOrDefault(s => s != null
                        && s.gameObject.scene == scene);
            }
            return settings != null;
        }

        public static string Open()
        {
            var reason = AvailabilityReason();
            if (reason.Length > 0) return reason;
            UIStateManager.InterfaceStateManager manager;
            SettingsHandler settings;
            // AvailabilityReason has just succeeded, so Find returns the cached pair and manager
            // is not null here.
            Find(out manager, out settings);
            // A false result leaves _open unset, so IsOpen stays false.
            if (!manager.OpenUIComponent(settings, true))
            {
                return "The game's menus are busy; try again in a moment.";
            }
            _open = settings;
            BannerlordPlugin.Instance?.Log.LogInfo(
                "[ui] opened the game's settings over the campaign.");
            return "";
        }

        public static void Close()
        {
            // OkGoBack is sent only while the overlay is still opened; tracking is dropped either
            // way.
            if (IsOpen) _open.OkGoBack();
            _open = null;
        }

        public static bool PopupOpen
        {
            get
            {
                // An exception from the handler counts as no popup open.
                try { return IsOpen && _open.IsPopupOpen(); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Stops tracking without touching the overlay, for when it has already closed by itself.
        /// </summary>
        public static void Forget() => _open = null;
    }
}
