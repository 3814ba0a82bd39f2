/*
 * Draws a full-screen background and the same rotating spinner as the patcher window. The spinner
 * sits at a fixed 16-pixel left inset, 60 pixels above the bottom, instead of using style values.
 */
using UnityEngine;

public class SpinnerTest : MonoBehaviour {

    public Texture2D spinnerImage;
    public Vector2 spinnerPos = new Vector2(0.1f, 0.1f);
    public float spinnerSpeed = 10;
    private float angle = 0f;
    public GUIStyle background;
    private Rect spinnerRect;

    void OnGUI()
    {
        GUI.Box(new Rect(0, 0, Screen.width, Screen.height), new GUIContent(""), background);

        if (Event.current.type == EventType.Repaint)
        {
            // Advanced only on repaint so extra GUI events per frame do not speed up the spin.
            angle += spinnerSpeed * Time.deltaTime;

            while (angle >= 360)
                angle -= 360;
        }

        spinnerRect = new Rect(16 + spinnerPos.x, Screen.height - 60 + spinnerPos.y, spinnerImage.width, spinnerImage.height);

        // The matrix is saved because RotateAroundPivot changes it for everything drawn
        // afterwards.
        var matrixBackup = GUI.matrix;
        Vector2 spinnerRotationCenter = new Vector2((int)(spinnerRect.xMin + 0.5f * spinnerRect.width), (int)(spinnerRect.yMin + 0.5f * spinnerRect.height));

        GUIUtility.RotateAroundPivot(angle, spinnerRotationCenter);
        GUI.DrawTexture(spinnerRect, spinnerImage, ScaleMode.ScaleToFit);
        GUI.matrix = matrixBackup;


    }
}
