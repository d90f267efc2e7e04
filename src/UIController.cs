using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Joins the mode switch with playback: 0 is the paused mode where the time slider sets the time,
/// 1 is playback. The switch always shows the current mode.
/// </summary>
public class UIController : MonoBehaviour
{
    [Header("UI References")]
    public Slider modeSwitchSlider;
    public SimulationManager simulationManager;

    void Start()
    {
        if (simulationManager == null)
        {
            simulationManager = Object.FindFirstObjectByType<SimulationManager>();
        }

        if (modeSwitchSlider != null)
        {
            modeSwitchSlider.onValueChanged.AddListener(OnModeChanged);
        }
    }

    void Update()
    {
        // A click or the last frame can change the mode without the switch.
        if (modeSwitchSlider != null && simulationManager != null)
        {
            modeSwitchSlider.SetValueWithoutNotify(simulationManager.isPlaybackMode ? 1f : 0f);
        }
    }

    private void OnModeChanged(float value)
    {
        if (simulationManager == null) return;

        bool play = value > 0.5f;
        var orbitData = simulationManager.orbitData;
        if (play && !simulationManager.isPlaybackMode && orbitData != null && orbitData.Count > 0)
        {
            // Playback started from the end rewinds to startTime, as a click into the scene does.
            if (simulationManager.currentTime >= orbitData[orbitData.Count - 1].time - 0.01f)
            {
                simulationManager.currentTime = simulationManager.startTime;
            }
        }
        simulationManager.isPlaybackMode = play;
    }
}
