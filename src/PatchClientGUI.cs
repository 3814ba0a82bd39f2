/*
 * Draws a patcher window with Unity's immediate-mode GUI. Start picks a 2K or 4K mode from the
 * screen's height or DPI, resizes the window to that mode's fixed windowed size, and selects the
 * matching serialized style set into curStyles. Each OnGUI call reads status, error text, status
 * text and progress from PatchClient. It draws either an error view with installer and close
 * buttons or a progress view with a rotating spinner and a bar. Every position and style comes
 * from curStyles, so drawing depends on Start having found a match.
 */
using UnityEngine;

public class PatchClientGUI : MonoBehaviour {

    /// <summary>
    /// In the editor only the game view height counts. Elsewhere a DPI above 130 means high
    /// resolution, and when Unity reports a DPI of 0 the monitor's current height above 1500
    /// decides instead.
    /// </summary>
    public static bool IsHighResScreen { 
        get {
            if (App.IsEditor) {
                return Screen.height > 1500;
            } else {
                float dpi = Screen.dpi;
                return dpi > 130 || (dpi == 0 && Screen.currentResolution.height > 1500);
            }
        }
    }

    /// <summary>
    /// Chooses both the window size and which entry of availableResolutionStyles is used.
    /// </summary>
    enum ResolutionMode { MODE_2K, MODE_4K };

    public string version = "galmevik Patcher v2.00";

    public Texture2D barBG;
    public Texture2D progressBar;
    public Texture2D spinnerImage;
    public Vector2 spinnerPos = new Vector2(0.1f, 0.1f);
    public float spinnerSpeed = 10;

    private float angle = 0f;
    private Rect spinnerRect;

    private float percent = 0.0f;

    private ResolutionMode resolutionMode;

    /// <summary>
    /// scaleFac multiplies the fixed sizes used in OnGUI; with scaleFac 2, the 30-unit header row
    /// becomes 60 pixels tall.
    /// </summary>
    [System.Serializable]
    class ResolutionStyles {
        public ResolutionMode resolutionMode;
        public float scaleFac;
        public float border;
        public float margin;
        public float smallspace;
        public float largespace;

        public GUIStyle headerStyle;
        public GUIStyle textStyle;
        public GUIStyle buttonStyle;
        public GUIStyle linkStyle;
        public GUIStyle iconStyle;
        public GUIStyle versionStyle;

        public GUIStyle background;

        public GUIStyle progressBarBGStyle;
        public GUIStyle progressBarStyle;
    }

    /// <summary>
    /// Searched linearly by mode: if two entries share a mode the first wins, and if none matches
    /// the lookup returns null.
    /// </summary>
    [SerializeField]
    private ResolutionStyles[] availableResolutionStyles;
    private ResolutionStyles curStyles;

    /// <summary>
    /// The 4K size is exactly double the 2K size in both dimensions; false keeps the window out of
    /// fullscreen.
    /// </summary>
    private void SetResolutionMode(ResolutionMode mode) {
        Debug.Log ("SetResolutionMode: " + mode.ToString ());
        if (mode == ResolutionMode.MODE_2K) {
            Screen.SetResolution (500, 160, false);
        } else if (mode == ResolutionMode.MODE_4K) {
            Screen.SetResolution (1000, 320, false);
        }
    }

    private ResolutionMode DetectResolutionMode() {
        if (IsHighResScreen)
            return ResolutionMode.MODE_4K;
        return ResolutionMode.MODE_2K;
    }

    private ResolutionStyles GetResolutionStyle(ResolutionMode mode) {
        for(int i = 0; i < availableResolutionStyles.Length; i++) {
            if (availableResolutionStyles [i].resolutionMode == mode)
                return availableResolutionStyles [i];
        }
        return null;
    }

    /// <summary>
    /// Detection, resize and style lookup run once in this order; curStyles stays null and an error
    /// is logged when no entry matches the mode.
    /// </summary>
    void Start(){
        var resMode = DetectResolutionMode ();
        SetResolutionMode (resMode);
        curStyles = GetResolutionStyle (resMode);
        if(curStyles == null)
            Debug.LogError("No resoltuion styles set!", this);
    }
    /// <summary>
    /// Runs for several events per frame (layout, repaint, input), so every rect is rebuilt from
    /// Screen size and curStyles on each call.
    /// </summary>
    void OnGUI() {

        // box background
        GUI.Box (new Rect (0, 0, Screen.width, Screen.height), new GUIContent (""), curStyles.background);

        // Button Website
        if (GUI.Button (new Rect (Screen.width - curStyles.iconStyle.fixedWidth - curStyles.margin, curStyles.smallspace + curStyles.border, curStyles.iconStyle.fixedWidth, curStyles.iconStyle.fixedHeight), new GUIContent (""), curStyles.iconStyle)) {
            // Reached only on the event where the top-right icon button, inset by margin from the
            // right and smallspace plus border from the top, is clicked.
            Application.OpenURL ("http://www.galmevik.example/index.php");
        }

        // version
        var size = curStyles.versionStyle.CalcSize(new GUIContent(version));
        // The rect is sized from CalcSize so the label hugs its text at the bottom right: a
        // 500x160 window, 120x16 text, smallspace 4 and margin 8 put it at x 376, y 136.
        GUI.Label(new Rect(Screen.width - size.x - curStyles.smallspace, Screen.height - size.y - curStyles.margin, size.x, size.y), version, curStyles.versionStyle);

        // Only the Failed status shows the error view; every other status shows progress.
        if (PatchClient.I.currentStatus == PatchStatus.Failed) {
            // Error
            GUI.Label(new Rect(curStyles.largespace, curStyles.smallspace, Screen.width - curStyles.iconStyle.fixedWidth - (curStyles.largespace * 2), 30 * curStyles.scaleFac), "Error during update", curStyles.headerStyle);
            GUI.Label (new Rect (curStyles.largespace, 30 * curStyles.scaleFac, Screen.width - curStyles.iconStyle.fixedWidth - (curStyles.largespace * 2), 90 * curStyles.scaleFac), PatchClient.I.errorMessage, curStyles.textStyle);

            // Short-circuiting skips drawing the Download button when no link is set, while Close
            // keeps its place beside the empty slot.
            if (!string.IsNullOrEmpty (PatchClient.I.installerDownloadLink) && GUI.Button (new Rect (curStyles.largespace + 0, Screen.height - (31 * curStyles.scaleFac), 170 * curStyles.scaleFac, 20 * curStyles.scaleFac), "Download Installer", curStyles.buttonStyle)) {
                Application.OpenURL (PatchClient.I.installerDownloadLink);
            }
            if (GUI.Button (new Rect ((curStyles.largespace * 2) + (170 * curStyles.scaleFac), Screen.height - (31 * curStyles.scaleFac), 80 * curStyles.scaleFac, 20 * curStyles.scaleFac), "Close", curStyles.buttonStyle))
                Application.Quit ();
            

        } else {
            // no Error, in progress

            GUI.Label(new Rect(curStyles.smallspace, curStyles.smallspace, Screen.width, 30 * curStyles.scaleFac), "Updating Please wait ...", curStyles.headerStyle);

            // spinner
            if (Event.current.type == EventType.Repaint)
            {
                // Advanced only on repaint so the angle moves once per drawn frame, not once per
                // GUI event; at speed 10 and 60 frames per second each repaint adds about 0.17
                // degrees.
                angle += spinnerSpeed * Time.deltaTime;

                // Keeps the angle in [0, 360); the loop also handles steps larger than a full
                // turn.
                while (angle >= 360)
                    angle -= 360;
            }

            spinnerRect = new Rect(curStyles.largespace + spinnerPos.x, Screen.height - (60 * curStyles.scaleFac) + spinnerPos.y, spinnerImage.width, spinnerImage.height);

            var matrixBackup = GUI.matrix;
            // The pivot is truncated to whole pixels: x 16.1 with width 32 gives 32.1, used as 32.
            Vector2 spinnerRotationCenter = new Vector2((int)(spinnerRect.xMin + 0.5f * spinnerRect.width), (int)(spinnerRect.yMin + 0.5f * spinnerRect.height));

            // RotateAroundPivot alters GUI.matrix, so restoring the backup right after drawing
            // keeps later controls unrotated.
            GUIUtility.RotateAroundPivot(angle, spinnerRotationCenter);
            GUI.DrawTexture(spinnerRect, spinnerImage, ScaleMode.ScaleToFit);
            GUI.matrix = matrixBackup;

            // Subtracting spinnerPos.y aligns the status text with the spinner row before its
            // offset, so the offset only nudges the image.
            GUI.Label(new Rect(spinnerRect.xMax + curStyles.smallspace, spinnerRect.y - spinnerPos.y, 300 * curStyles.scaleFac, spinnerRect.height), PatchClient.I.statusText, curStyles.textStyle);

            // progress bar background
            percent = PatchClient.currentProgressPercent;
            // percent is used as a fraction from 0 to 1: with width 500 and largespace 16 the
            // track is 468 wide and 0.5 fills 234.
            GUI.Box(new Rect(curStyles.largespace, Screen.height - curStyles.largespace * 2, Screen.width - curStyles.largespace * 2, 22 * curStyles.scaleFac), new GUIContent(""), curStyles.progressBarBGStyle);

            // progress bar
            float progressBarWidth = (Screen.width - curStyles.largespace * 2) * percent;
            // A zero or negative width draws nothing, so no fill appears before progress starts.
            if (progressBarWidth > 0f)
            {
                GUI.Box(new Rect(curStyles.largespace, Screen.height - curStyles.largespace * 2, (Screen.width - curStyles.largespace * 2) * percent, 18 * curStyles.scaleFac), new GUIContent(""), curStyles.progressBarStyle);
            }
        }
    }
}
