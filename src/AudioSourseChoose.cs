/*
 * Lists FMOD's output drivers in a TMP dropdown in driver order, so a dropdown index equals a
 * driver index, and switches the core system's output when the choice changes. The chosen device
 * is saved by name and looked up by name on Start, because a driver's index can differ between
 * runs.
 */
using FMOD;
using FMODUnity;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class AudioSourseChoose : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown dropdown;

    private FMOD.System fmodSystem;

    private List<string> deviceNames = new List<string>();
    private int currentDriverIndex = -1;

    void Start()
    {
        fmodSystem = FMODUnity.RuntimeManager.CoreSystem;

        LoadDevicesToDropdown();
        dropdown.onValueChanged.AddListener(OnDropdownValueChanged);

        string nameDevice = null;
        // Восстанавливаем сохранённый аудиовыход
        if (PlayerPrefs.HasKey("AudioOutName"))
            nameDevice = PlayerPrefs.GetString("AudioOutName");
        if (nameDevice == null) return;
        // Setting dropdown.value raises onValueChanged only when the value differs, so the handler
        // is also called directly to apply a saved device that already matches the current index.
        int index = deviceNames.FindIndex(n => n == nameDevice);
        if (index >= 0)
        {
            dropdown.value = index;
            dropdown.RefreshShownValue();
            OnDropdownValueChanged(index);
        }


    }

    void LoadDevicesToDropdown()
    {
        fmodSystem.getNumDrivers(out int driverCount);
        dropdown.ClearOptions();
        deviceNames.Clear();

        for (int i = 0; i < driverCount; i++)
        {
            fmodSystem.getDriverInfo(i, out string name, 256, out _, out _, out _, out _);
            deviceNames.Add(name);
        }
        // Preselects the driver FMOD is using now; this runs before the listener is attached, so
        // it neither saves nor switches anything.
        fmodSystem.getDriver(out currentDriverIndex);
        dropdown.AddOptions(deviceNames);
        if (currentDriverIndex >= 0 && currentDriverIndex < deviceNames.Count)
            dropdown.value = currentDriverIndex;
    }

    void OnDropdownValueChanged(int index)
    {
        Debug.Log("Выбран аудиовыход FMOD: " + deviceNames[index]);
        PlayerPrefs.SetString("AudioOutName", deviceNames[index]);
        fmodSystem.setDriver(index);
        fmodSystem.update();
    }
}
