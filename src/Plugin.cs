using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace MatchTablets;

/// <summary>
/// Arranque del MOD: aplica el parche de FriendlyDivision y añade el componente que, en cada
/// frame, hace avanzar las demás partes. F7 vuelca la interfaz (Dump) y F8 exporta ya el último
/// partido (Exporter.ExportNow).
/// </summary>
[BepInPlugin("matchtablets", "MatchTablets", "1.0.0")]
public class Plugin : BasePlugin
{
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MatchTablets");

    public override void Load()
    {
        new Harmony("matchtablets").CreateClassProcessor(typeof(FriendlyDivision)).Patch();
        AddComponent<Ticker>();
        Log.LogInfo("cargado: F7 volcado de la interfaz, F8 exportar el último partido");
    }
}

public class Ticker : MonoBehaviour
{
    public Ticker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        Run(MatchMenu.Tick);
        Run(MatchReport.EnsureButton);
        Run(MatchReport.Tick);
        Run(Exporter.Tick);
        if (Input.GetKeyDown(KeyCode.F7)) Run(Dump.Run);
        if (Input.GetKeyDown(KeyCode.F8)) Run(() => Exporter.ExportNow());
    }

    // Un fallo de una parte no detiene a las demás en este frame.
    private static void Run(Action part)
    {
        try { part(); }
        catch (Exception ex) { Plugin.Log.LogError(ex.ToString()); }
    }
}
