using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The scene's start: builds the comparison world, switches both grow lamps on and runs the
/// trial's timeline at a fixed number of simulated days per second.
/// </summary>
public class SimulationBootstrap : MonoBehaviour
{
    [SerializeField] private GameObject[] stagePrefabs;
    [SerializeField] private GameObject continuousPrefab;
    [SerializeField] private VolumeProfile skyProfile;
    [SerializeField] private ExperimentTrialData trial;
    [SerializeField] private Font font;
    [SerializeField, Min(0.01f)] private float daysPerSecond = 3f;

    public float ElapsedDays { get; private set; }
    public SimulationWorld World { get; private set; }

    private void Start()
    {
        if (trial == null) trial = ExperimentTrialData.CreateDefault();
        World = SimulationWorld.Build(transform, stagePrefabs, continuousPrefab, skyProfile, trial, font);
        World.ConventionalLamp.SetOn(true);
        World.PhotophilLamp.SetOn(true);
    }

    private void Update()
    {
        if (World == null) return;
        ElapsedDays = Mathf.Min(trial.TimelineDays, ElapsedDays + Time.deltaTime * daysPerSecond);
        World.ConventionalPlant.SetGrowth(trial.VisualGrowth(false, ElapsedDays));
        World.PhotophilPlant.SetGrowth(trial.VisualGrowth(true, ElapsedDays));
        World.ApplyHarvest(ElapsedDays, trial);
    }
}
