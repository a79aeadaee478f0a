// Work in progress: bare stand-ins for the game types src/ names, with the patched method signatures only; their members and bodies are still to be written.
using System;
using System.Collections.Generic;
using UnityEngine;
public class M_Level : MonoBehaviour { public class LevelAssetHolder { }
 public void AddPlacedObject(GameObject o){} public void OnEnter(){} public void Initialize(int seed){} public void SetFlipped(bool b){} }
public class M_Subregion : ScriptableObject { public class GenerationLevelsOutput { } public GenerationLevelsOutput GetGenerationLevels()=>null; }
public class M_Region : ScriptableObject { }
public class WorldLoader : MonoBehaviour { }
public class CL_Handhold : MonoBehaviour { public void Initialize(){} }
public class UT_AudioClipHandler : MonoBehaviour { public void PlaySound(string s){} public void PlaySound(string s, float v){} }
public class Inventory : MonoBehaviour { public class Pouch { } public class ItemHand { }
 public void AddItemToHand(Item i, ENT_Player.Hand h){} public void DropItemIntoWorld(Item item){} public void HideInventory(){} }
public class Item { }
public class Item_Object : MonoBehaviour { public void OnPickup(){} }
public class ENV_VendingMachine : MonoBehaviour { public void Buy(int i, bool a, bool b){} }
public class HandItem_Food : MonoBehaviour { public void Eat(){} }
public class HandItem_Buff : MonoBehaviour { public void StartBuff(){} }
public class HandItem_Note : MonoBehaviour { public void Initialize(){} }
public class ENV_ArtifactDevice : MonoBehaviour { public class Artifact { } public void Start(){} }
public class CL_CustomRadioLoader : MonoBehaviour { public class CustomRadioStation { public class RadioTrack { } } public void LoadCustomStations(){} public List<ENV_RadioStation> GetRegionStations()=>null; }
public class Trinket : ScriptableObject { }
public class TrinketList : ScriptableObject { }
public class ItemExecutionModule_Radio { public void Execute(){} }
public class FXManager : MonoBehaviour { public class FXData { } void FXRender(){} }
public class ENV_RadioStation : MonoBehaviour { }
public class CL_AssetManager : MonoBehaviour { public static void InitializeAssetManager(){} }
public class WKAssetDatabase : ScriptableObject { }
public class App_PerkPage_Card : MonoBehaviour { public void Initialize(){} }
public class App_DocumentReader : MonoBehaviour { void Start(){} }
public class M_Gamemode : ScriptableObject { }
public class CL_GameManager : MonoBehaviour { }
public class CL_ScoreManager : MonoBehaviour { }
public class StatManager : MonoBehaviour { }
public class OS_Tooltip : MonoBehaviour { }
