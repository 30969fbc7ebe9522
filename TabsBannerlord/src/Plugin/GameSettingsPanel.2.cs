/*
 * Runs the settings screen on behalf of CampaignUi. OpenGameSettings asks GameSettings to open the
 * overlay, remembers which screen to return to and switches the host to the settings screen.
 * UpdateGameSettings waits until the overlay is no longer open, then sends the host back to the
 * map or the start screen. DrawGameSettingsScreen lets Escape close the overlay and draws a hint
 * line. Every member reads or writes the host's shared state.
 */
namespace TabsBannerlord.Plugin
{
    using Core.Campaign;
    using UnityEngine;

    /// <summary>Game settings screen and its timed return toasts.</summary>
    internal sealed class GameSettingsPanel
    {
        readonly CampaignUi Ui;

        internal GameSettingsPanel(CampaignUi host) { Ui = host; }

        Campaign C { get { return Ui.C; } }
        UiScreen Screen { get { return Ui.Screen; } }
        BannerlordPlugin _p { get { return Ui._p; } }
        UiScreen _settingsReturn { get { return Ui._settingsReturn; } }
        GUIStyle _small { get { return Ui._small; } }
        System.Collections.Generic.List<(string, float, string)> _toasts
 => Ui._toasts;


        internal void OpenGameSettings()
        {
            // Ignored while the settings screen is already showing, so the overlay is never opened
            // twice.
            if (Screen == UiScreen.GameSettings) return;
            var error = GameSettings.Open();
            // On failure the screen stays as it was; the message becomes the notice and a toast
            // that expires after five seconds.
            if (error.Length > 0)
            {
                _p.Notice = error;
                _toasts.Add(
                    (error, Time.unscaledTime + 5f, null
                    ));
                return;
            }

            // Returns to the map only if opened from the map with a campaign loaded; opening from
            // the map with C null returns to the main menu.
            Ui._settingsReturn = Screen == UiScreen.Map && C != null
                ? UiScreen.Map : UiScreen.MainMenu;
            Ui._saveOpen = false;
            Ui.SuspendMap();
            Ui.ClearHeroRetrainingReview();
            Ui.Screen = UiScreen.GameSettings;
        }


        /// <summary>Settings closed: return to the game or the menu.</summary>
        internal void UpdateGameSettings()
        {
            // Acts only once the overlay has left the opened state.
            if (Screen != UiScreen.GameSettings || GameSettings.IsOpen) return;
            GameSettings.Forget();
            if (_settingsReturn == UiScreen.Map && C != null)
                Ui.OpenMap();
            else
                Ui.OpenStartScreen();
        }


        /// <summary>
        /// Backdrop behind the game's own settings overlay; Escape closes it
        /// unless one of its popups is open.
        /// </summary>
        internal void DrawGameSettingsScreen(float w, float h)
        {
            Event e = Event.current;
            // While a popup is open, Escape is left to the popup; otherwise e.Use keeps other GUI
            // code from also handling it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape
                && !GameSettings.PopupOpen)
            {
                GameSettings.Close();
                e.Use();
            }
            GUI.Label(
                new Rect(16f, h - 30f, 640f, 24f),
                "Game settings · Back or Escape returns to your campaign",
                _small);
        }
    }
}
