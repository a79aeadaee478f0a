// Stand-in for the climbing game's radio (ENV_RadioStation, CL_CustomRadioLoader with its custom stations,
// ItemExecutionModule_Radio). Plain game rules: stations play their tracks on a frequency, the local ones are
// those of the current subregion or global, custom stations become scene stations, and a radio that plays
// with no station tunes to a random local one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ENV_RadioStation : MonoBehaviour
{
    public string stationName;
    public float stationFrequency;
    public bool global;
    public List<string> regions = new List<string>();
    public List<AudioClip> tracks = new List<AudioClip>();

    public static List<ENV_RadioStation> GetLocalRadioStations()
    {
        string here = WorldLoader.instance?.GetCurrentLevel()?.GetLevel()?.subRegion?.subregionName;
        return FindObjectsOfType<ENV_RadioStation>().Where(s => s.global || (here != null && s.regions.Contains(here))).ToList();
    }
}

public class CL_CustomRadioLoader : MonoBehaviour
{
    [Serializable]
    public class CustomRadioStation
    {
        [Serializable]
        public class RadioTrack { public string trackName, fileName; public bool showTrackName; public AudioClip trackClip; }

        public string name;
        public float frequency;
        public bool global;
        public List<string> regions = new List<string>();
        public List<RadioTrack> tracks = new List<RadioTrack>();
        [NonSerialized] private ENV_RadioStation station;

        /// <summary>The station in the scene for this custom station, made on first call.</summary>
        public ENV_RadioStation CreateRadioStation()
        {
            if (station != null) return station;
            station = new GameObject("Radio_" + name).AddComponent<ENV_RadioStation>();
            station.stationName = name;
            station.stationFrequency = frequency;
            station.global = global;
            station.regions = regions ?? new List<string>();
            station.tracks = tracks.Select(t => t.trackClip).Where(c => c != null).ToList();
            return station;
        }
    }

    public static List<CustomRadioStation> customStations;

    private void Start() => LoadCustomStations();

    public void LoadCustomStations()
    {
        if (customStations == null) return;
        foreach (CustomRadioStation s in customStations) s.CreateRadioStation();
    }

    /// <summary>The custom stations for a subregion; null while none are loaded.</summary>
    public List<ENV_RadioStation> GetRegionStations(string region) =>
        customStations?.Where(s => s.global || s.regions.Contains(region)).Select(s => s.CreateRadioStation()).ToList();
}

public class ItemExecutionModule_Radio
{
    public bool isPlaying;
    public bool findRandomStation = true;
    public ENV_RadioStation currentStation;
    public AudioSource speaker;
    private bool detuned;
    private readonly System.Random rng = new System.Random();

    /// <summary>Runs each frame the radio is held: a playing radio with no station tunes to a random local one.</summary>
    public void Execute()
    {
        if (!isPlaying || currentStation != null || !findRandomStation || detuned) return;
        List<ENV_RadioStation> local = ENV_RadioStation.GetLocalRadioStations();
        if (local.Count > 0) RefreshStation(local[rng.Next(local.Count)]);
    }

    private void RefreshStation(ENV_RadioStation s)
    {
        currentStation = s;
        if (speaker != null && s != null && s.tracks.Count > 0) { speaker.clip = s.tracks[0]; speaker.Play(); }
    }
}
