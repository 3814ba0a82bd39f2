/*
 * Runs SpinnerTest through the player with standard output captured, then checks the drawn frame
 * for a full-screen background box and the spinner texture near the bottom-left corner.
 */
using UnityEngine;
using Xunit;

public class SpinnerTestTests
{
    class QuitAfterFirstFrame : MonoBehaviour
    {
        /// <summary>
        /// Quitting in the first frame ends the player loop after that frame.
        /// </summary>
        void OnGUI() { Application.Quit(); }
    }

    [Fact]
    public void DrawsTheBackgroundAndTheSpinner()
    {
        var screen = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(screen);
        try
        {
            // Standard output is restored in finally, so a throw here cannot leave it redirected
            // for other tests.
            Player.Run(new SpinnerTest { spinnerImage = new Texture2D(24, 24), background = new GUIStyle() }, new QuitAfterFirstFrame());
        }
        finally
        {
            Console.SetOut(stdout);
        }

        Assert.Contains($"Box \"\" (0, 0, {Screen.width}, {Screen.height})", screen.ToString());
        // With the player's default height of 768 the spinner sits at (16.1, 708.1) and keeps the
        // texture's 24 by 24 size.
        Assert.Contains($"DrawTexture \"24x24\" (16.1, {Screen.height - 60 + 0.1f:0.##}, 24, 24)", screen.ToString());
    }
}
