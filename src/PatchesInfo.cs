/*
 * Wraps Unity's Application platform queries and defines plain data classes. These describe a
 * latest version, a reinstall flag and patches keyed by from/to versions with download links, plus
 * arguments naming a patch-info path, an elevate flag and a run value.
 */
using SAL;
using UnityEngine;

public class App
{
    public static bool IsEditor
    {
        get { return UnityEngine.Application.isEditor; }
    }
    public static bool IsOSX
    {
        // True for both the built player and the editor on macOS.
        get { return UnityEngine.Application.platform == RuntimePlatform.OSXPlayer || UnityEngine.Application.platform == RuntimePlatform.OSXEditor; }
    }
    public static bool IsWindows
    {
        get { return UnityEngine.Application.platform == RuntimePlatform.WindowsPlayer || UnityEngine.Application.platform == RuntimePlatform.WindowsEditor; }
    }
}

public class PatchInfo
{
    public SAL.Version fromVersion;
    public SAL.Version toVersion;
    public string downloadLink;
}

public class PatchesInfo
{
    public SAL.Version latestVersion;
    public bool reinstall;
    public PatchInfo[] patches;
    public string downloadLink;
}

public class Arguments
{
    public string patchInfoPath;
    public bool elevate;
    public string run;
}
