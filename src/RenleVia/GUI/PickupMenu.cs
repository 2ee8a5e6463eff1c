using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace RenleVia
{
    // The locker's pickup screen: the player's number and the 4-digit pickup code.
    public class PickupMenu : MonoBehaviour
    {
        private const float MenuWidth = 420f;
        private const float MenuHeight = 360f;

        private PaczkomatController locker;
        private bool isOpen;
        private string code = "";
        private string status = "";
        private Color statusColor;
        private bool waiting;

        /// <summary>
        /// Does nothing while already open, with no local player, or when InputLock refuses; the
        /// lock is taken here and released only in Close.
        /// </summary>
        internal void Open(PaczkomatController owner)
        {
            PlayerControllerB player = UiKit.LocalPlayer;
            if (isOpen || player == null || !InputLock.Acquire(this, player))
                return;
            locker = owner;
            isOpen = true;
            code = "";
            status = "";
            waiting = ImPostManager.Instance?.PickupCallback != null; // an answer may still be on its way
        }

        /// <summary>
        /// Repeated calls do nothing, so Update, Escape, Cancel, OnDisable and OnDestroy can all
        /// call it and the lock is released once.
        /// </summary>
        internal void Close()
        {
            if (!isOpen)
                return;
            isOpen = false;
            InputLock.Release(this);
        }

        private void Update()
        {
            if (!isOpen)
                return;

            // Close instead of leaking the locks when the game takes control away.
            PlayerControllerB player = UiKit.LocalPlayer;
            if (player == null || player.isPlayerDead || player.inTerminalMenu || InputLock.PauseMenuOpen(player))
            {
                Close();
                return;
            }
            InputLock.KeepCursor();
        }

        private void OnDisable()
        {
            Close();
        }

        private void OnDestroy()
        {
            Close();
        }

        private void OnGUI()
        {
            if (!isOpen)
                return;

            EnsureStyles();
            float guiW = UiKit.BeginScaled();
            // Screen pixels per scaled GUI unit: at 2560 pixels wide with guiW 1920 it is 1.333,
            // so a screen x of 1280 becomes 960.
            float scale = Screen.width / guiW;
            // A lower depth draws above OnGUI scripts that use a higher depth.
            GUI.depth = -900;

            Event e = Event.current;
            // Escape is handled before anything is drawn and consumed with Use, so no other OnGUI
            // handler also reacts to it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Close();
                e.Use();
                return;
            }

            // Opens over the locker bank where the camera sees it, kept on screen.
            Vector2 at = new(guiW / 2f, 540f);
            Camera camera = UiKit.LocalPlayer.gameplayCamera;
            if (camera != null)
            {
                Vector3 point = camera.WorldToScreenPoint(locker.MenuAnchor);
                // Behind the camera z is not positive and the projected point is meaningless, so
                // the default spot is kept.
                if (point.z > 0f)
                    at = new Vector2(point.x / scale, (Screen.height - point.y) / scale);
            }
            // Keeps a 20-unit margin: with guiW 1920, x stays in 20..1480, and y stays in 20..700.
            float x = Mathf.Clamp(at.x - MenuWidth / 2f, 20f, guiW - MenuWidth - 20f);
            float y = Mathf.Clamp(at.y - MenuHeight / 2f, 20f, 1060f - MenuHeight);

            GUI.Label(new Rect(x, y, MenuWidth, MenuHeight), GUIContent.none, bodyStyle);
            Rect header = new(x, y, MenuWidth, 78f);
            UiKit.Fill(header, UiKit.Yellow);
            GUI.Label(new Rect(x + 20f, y + 8f, MenuWidth - 40f, 36f), Localizer.PickupTitle, titleStyle);
            GUI.Label(new Rect(x + 20f, y + 44f, MenuWidth - 40f, 26f), Localizer.PickupHint, hintStyle);

            float yy = y + 92f;
            GUI.Label(new Rect(x + 20f, yy, MenuWidth - 40f, 20f), $"{Localizer.PhoneLabel} ({Localizer.Locked})", fieldLabelStyle);
            GUI.Label(new Rect(x + 20f, yy + 22f, MenuWidth - 40f, 36f), ImPostManager.Instance?.PhoneNumber, lockedStyle);

            yy += 70f;
            GUI.Label(new Rect(x + 20f, yy, MenuWidth - 40f, 20f), Localizer.CodeLabel, fieldLabelStyle);
            // While waiting, the field and both buttons are disabled, Cancel included; Escape
            // still closes.
            GUI.enabled = !waiting;
            string typed = GUI.TextField(new Rect(x + 20f, yy + 22f, MenuWidth - 40f, 44f), code, 4, codeStyle);
            // The length limit alone still lets letters in; this keeps only digits, at most 4, so
            // "1a2b" becomes "12".
            code = new string(typed.Where(char.IsDigit).Take(4).ToArray());

            yy += 82f;
            // 20 on each side plus a 12 gap between the buttons: (420 - 52) / 2 = 184.
            float buttonW = (MenuWidth - 52f) / 2f;
            if (GUI.Button(new Rect(x + 20f, yy, buttonW, 44f), Localizer.Cancel, cancelStyle))
                Close();
            if (GUI.Button(new Rect(x + 32f + buttonW, yy, buttonW, 44f), Localizer.Collect, collectStyle))
                Collect();
            GUI.enabled = true;

            GUI.color = statusColor;
            GUI.Label(new Rect(x + 20f, yy + 54f, MenuWidth - 40f, 24f), status, statusStyle);
            // Reset the tint so later GUI in the same frame is not coloured.
            GUI.color = Color.white;
        }

        private void Collect()
        {
            if (code.Length != 4)
            {
                SetStatus(Localizer.EnterFourDigits, UiKit.Error);
                return;
            }

            // waiting and the status are set before the request because on the host RequestPickup
            // runs the callback before it returns; in the other order Checking would overwrite the
            // result and the field would stay locked.
            waiting = true;
            SetStatus(Localizer.Checking, UiKit.TextGrey);
            ImPostManager.Instance.RequestPickup(code, (ok, lockerNumber, reason) =>
            {
                waiting = false;
                if (ok)
                {
                    code = "";
                    SetStatus(Localizer.LockerOpened(lockerNumber), UiKit.Success);
                }
                else
                {
                    // Every failure other than a wrong code is shown as NotReady.
                    SetStatus(reason == FailReason.WrongCode ? Localizer.WrongCode : Localizer.NotReady, UiKit.Error);
                }
            });
        }

        private void SetStatus(string text, Color color)
        {
            status = text;
            statusColor = color;
        }

        // ------------------------------------------------------------ styles

        private bool stylesReady;

        private GUIStyle bodyStyle;
        private GUIStyle titleStyle;
        private GUIStyle hintStyle;
        private GUIStyle fieldLabelStyle;
        private GUIStyle lockedStyle;
        private GUIStyle codeStyle;
        private GUIStyle cancelStyle;
        private GUIStyle collectStyle;
        private GUIStyle statusStyle;

        /// <summary>
        /// Built once, on the first drawn frame, and reused afterwards.
        /// </summary>
        private void EnsureStyles()
        {
            if (stylesReady)
                return;
            stylesReady = true;

            bodyStyle = UiKit.Panel(new Color(0.95f, 0.95f, 0.94f), 14);
            titleStyle = UiKit.Label(24, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            hintStyle = UiKit.Label(14, UiKit.Dark, FontStyle.Normal, TextAnchor.MiddleLeft);
            fieldLabelStyle = UiKit.Label(13, UiKit.TextGrey, FontStyle.Bold, TextAnchor.MiddleLeft);
            lockedStyle = UiKit.Button(UiKit.Grey, UiKit.Grey, UiKit.Grey, UiKit.Dark, 18, 8);
            codeStyle = UiKit.Button(Color.white, Color.white, Color.white, UiKit.Dark, 26, 8);
            cancelStyle = UiKit.Button(new Color(0.85f, 0.85f, 0.84f), new Color(0.80f, 0.80f, 0.79f), UiKit.Grey, UiKit.Dark, 17, 10);
            collectStyle = UiKit.Button(UiKit.Yellow, UiKit.YellowHover, UiKit.Dark, UiKit.Dark, 17, 10);
            statusStyle = UiKit.Label(14, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
        }
    }
}
