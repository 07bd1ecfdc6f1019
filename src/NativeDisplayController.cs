/*
 * Exposes two functions from the native UnityDisplayController library, one hiding the second
 * display window and one showing all displays, through public static wrappers.
 */
using System.Runtime.InteropServices;
using UnityEngine;

public static class NativeDisplayController
{    
    /// <summary>
    /// The library is resolved on first call, and a missing library throws DllNotFoundException
    /// there.
    /// </summary>
    [DllImport("UnityDisplayController", EntryPoint = "HideSecondDisplayWindow")]
    private static extern void HideSecondDisplayWindow();
    
    [DllImport("UnityDisplayController", EntryPoint = "ShowAllDisplays")]
    private static extern void ShowAllDisplays();
    
    public static void HideSecondDisplayUnity()
    {
       HideSecondDisplayWindow();
    }
    
    public static void ShowAllDisplaysUnity()
    {
      ShowAllDisplays();
    }
}
