/*
 * Builds a global radio station from mp3, ogg and wav files in a "radio" folder under the icon
 * folder. It also moves radios onto that station when they have none or are on a station that is
 * not local here. The LoadCustomStations postfix re-adds the station once it exists, or starts the
 * Build coroutine on the game manager. Build loads each file, scales its volume and publishes the
 * station. The Execute prefix reaches the radio's private state by reflection. The station and
 * loading fields are shared by all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace SubStructureFog
{
    [HarmonyPatch]
    public static class RadioMemory
    {
        /// <summary>
        /// The private members are looked up once. If either one is missing, Fallback does nothing.
        /// </summary>
        private static readonly FieldInfo DetunedField =
            typeof(ItemExecutionModule_Radio).GetField("detuned", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo RefreshStation =
            typeof(ItemExecutionModule_Radio).GetMethod("RefreshStation", BindingFlags.Instance | BindingFlags.NonPublic);
        private static CL_CustomRadioLoader.CustomRadioStation station;
        private static bool loading;

        public static string Folder => Path.Combine(FogPerkDisplay.IconFolder, "radio");
        /// <summary>
        /// Returns null until Build has finished; otherwise each read calls CreateRadioStation.
        /// </summary>
        public static ENV_RadioStation Station => station?.CreateRadioStation();

        /// <summary>
        /// As a void prefix it never skips Execute. Exceptions are logged so the original method
        /// still runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ItemExecutionModule_Radio), "Execute")]
        private static void Fallback(ItemExecutionModule_Radio __instance)
        {
            try
            {
                var s = Station;
                if (!FogConfig.RadioFallback.Value || s == null || RefreshStation == null || DetunedField == null) return;
                // Acts only on radios that are playing and set to find a random station.
                if (!__instance.isPlaying || !__instance.findRandomStation) return;
                var cur = __instance.currentStation;
                if (cur == s) return;
                // A radio with no station switches to this one unless its detuned flag is set.
                if (cur == null) { if (!(bool)DetunedField.GetValue(__instance)) RefreshStation.Invoke(__instance, new object[] { s }); return; }
                var local = ENV_RadioStation.GetLocalRadioStations();
                // The current station is kept if it is in the local list or shares a frequency
                // with a local station; any other station is replaced.
                if (local == null || local.Contains(cur) || local.Any(x => x != null && x.stationFrequency == cur.stationFrequency)) return;
                RefreshStation.Invoke(__instance, new object[] { s });
            }
            catch (Exception e) { Plugin.Log.LogError("RadioMemory fallback: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CL_CustomRadioLoader), "LoadCustomStations")]
        private static void AfterLoad()
        {
            if (!FogConfig.RadioEnabled.Value) return;
            if (CL_CustomRadioLoader.customStations == null) CL_CustomRadioLoader.customStations = new List<CL_CustomRadioLoader.CustomRadioStation>();
            // Puts the built station back into a list that was recreated or cleared. The loading
            // flag prevents a second Build while one is running, and no Build starts without a
            // game manager to host the coroutine.
            if (station != null) { if (!CL_CustomRadioLoader.customStations.Contains(station)) CL_CustomRadioLoader.customStations.Add(station); return; }
            if (loading || CL_GameManager.gMan == null) return;
            loading = true;
            CL_GameManager.gMan.StartCoroutine(Build());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CL_CustomRadioLoader), "GetRegionStations")]
        private static void RegionStationsNeverNull(ref List<ENV_RadioStation> __result) { if (__result == null) __result = new List<ENV_RadioStation>(); }

        private static IEnumerator Build()
        {
            Directory.CreateDirectory(Folder);
            // The extension match ignores case, and the ordinal sort on full paths sets the track
            // order.
            var files = Directory.GetFiles(Folder)
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f).ToList();
            // loading is reset on every early exit, so a later LoadCustomStations call can retry.
            if (files.Count == 0) { Plugin.Log.LogInfo("RadioMemory: no audio in " + Folder); loading = false; yield break; }

            var tracks = new List<CL_CustomRadioLoader.CustomRadioStation.RadioTrack>();
            foreach (var f in files)
            {
                AudioType type = f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG
                    : f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV;
                // Backslashes become forward slashes to form a file URI. Streaming is turned off
                // so the whole clip loads and its samples are available to Scale.
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + f.Replace('\\', '/'), type))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                    yield return req.SendWebRequest();
                    var clip = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(req) : null;
                    // A file that fails to load is skipped with a warning, and the remaining files
                    // still load.
                    if (clip == null) { Plugin.Log.LogWarning("RadioMemory: cannot load " + Path.GetFileName(f) + ": " + req.error); continue; }
                    var name = Path.GetFileNameWithoutExtension(f);
                    clip.name = name;
                    Scale(clip, FogConfig.RadioVolume.Value);
                    tracks.Add(new CL_CustomRadioLoader.CustomRadioStation.RadioTrack { trackName = name, fileName = name, showTrackName = true, trackClip = clip });
                }
            }
            // If every file failed, no station is created.
            if (tracks.Count == 0) { loading = false; yield break; }

            station = new CL_CustomRadioLoader.CustomRadioStation
            {
                name = FogConfig.RadioStationName.Value,
                frequency = FogConfig.RadioFrequency.Value,
                global = true,
                regions = new List<string>(),
                tracks = tracks
            };
            station.CreateRadioStation();

            if (CL_CustomRadioLoader.customStations == null) CL_CustomRadioLoader.customStations = new List<CL_CustomRadioLoader.CustomRadioStation>();
            CL_CustomRadioLoader.customStations.Add(station);
            loading = false;
            Plugin.Log.LogInfo($"RadioMemory: station '{station.name}' at {station.frequency} with {tracks.Count} track(s).");
        }

        /// <summary>
        /// Multiplies every sample by k; for example, with k = 0.5 a sample of 0.8 becomes 0.4. A k
        /// close to 1 is skipped. If the reflected GetData or SetData is missing, GetData returns
        /// false, or anything throws, the clip keeps its original volume.
        /// </summary>
        private static void Scale(AudioClip clip, float k)
        {
            if (Mathf.Approximately(k, 1f) || clip == null) return;
            try
            {
                var data = new float[clip.samples * clip.channels];
                var getData = typeof(AudioClip).GetMethod("GetData", new Type[] { typeof(float[]), typeof(int) });
                var setData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
                if (getData == null || setData == null) return;
                if (!(getData.Invoke(clip, new object[] { data, 0 }) is bool ok) || !ok) return;
                for (int i = 0; i < data.Length; i++) data[i] *= k;
                setData.Invoke(clip, new object[] { data, 0 });
            }
            catch (Exception e) { Plugin.Log.LogWarning("RadioMemory: volume scale failed: " + e.Message); }
        }
    }
}
