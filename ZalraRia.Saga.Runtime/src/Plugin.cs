/*
 * Registers Saga with the Crucible service, binds its settings and starts the runtime modules.
 * Awake does all setup and sets Ready only when every step succeeds; Start and Update do nothing
 * until then. A failure in Awake or Start is logged and then triggers Shutdown, which also runs on
 * destroy. Shutdown tears down each module and clears the static Settings that other code reads.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using ZalraRia.Cyribex.Crucible;
using CyribexCrucible = ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Conversion;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Runtime;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.cyribex.crucible", "0.3.33")]
[BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
	public const string Guid = "com.cyribex.saga";
	public const string Name = "Saga";
	public const string Version = "0.1.17";
	public const string Family = "Fang";
	public static bool Ready { get; private set; }
	public static bool AllowsUi { get; private set; }
	public static SagaConfig Settings { get; private set; }
	private ProductRegistration registration;
	private CyribexLog log;
	private SagaPresetRuntime presets;

	private void Awake()
	{
		log = CyribexLog.For(Logger, Name);
		try
		{
			// Crucible must be ready first, because the registration and the capabilities below go
			// through its services.
			if (!CyribexCrucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
			registration = CyribexCrucible.Plugin.Services.Register(new ProductMetadata(
				Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1),
				MultiplayerPolicy.Symmetric, Family));
			AllowsUi = CyribexHeadless.AllowsUi;
			Settings = SagaConfig.Bind(Config, log);
			presets = new SagaPresetRuntime(Config, Settings, log);
			NativeSaga.Initialize(Logger);
			SagaConverter.Initialize(Config);
			PowerCommands.Initialize(registration);
			BackstabCredit.Initialize(registration);
			// Each capability is added under a fixed name at version 1.0.
			registration.AddCapability("cyribex.saga.progression", new Version(1, 0), NativeBook.Capability());
			registration.AddCapability("cyribex.saga.powers", new Version(1, 0), NativePowers.Capability());
			registration.AddCapability("cyribex.saga.register_boss", new Version(1, 0), (Func<string, string, bool>)NativePowers.RegisterBoss);
			registration.AddCapability("cyribex.diagnostics.com.cyribex.saga", new Version(1, 0), (Func<System.Collections.Generic.IReadOnlyList<string>>)NativeSaga.Describe);
			// Set last, so a failure anywhere above leaves Ready false.
			Ready = true;
			log.Info(AllowsUi
				? "Saga registered."
				: "Saga registered on a headless process; no UI is created.");
		}
		catch (Exception error)
		{
			log.Error("Saga initialization rejected: " + error.GetType().Name + ": " + error.Message);
			Shutdown();
		}
	}
	private void OnDestroy() => Shutdown();

	private void Start()
	{
		if (!Ready) return;
		try
		{
			NativeSaga.Start();
		}
		catch (Exception error)
		{
			log?.Error("Saga modules rejected: " + error);
			Shutdown();
		}
	}

	private void Update()
	{
		if (!Ready) return;
		// Presets tick before the modules on each frame.
		presets?.Tick();
		NativeSaga.Tick();
	}

	/// <summary>
	/// Objects created in Awake are null-checked before disposal and then cleared, so a partial
	/// Awake or a repeat call from OnDestroy disposes each of them at most once.
	/// </summary>
	private void Shutdown()
	{
		Ready = false;
		presets?.Dispose();
		presets = null;
		NativeSaga.Shutdown();
		SagaConverter.Shutdown();
		PowerCommands.Shutdown();
		BackstabCredit.Shutdown();
		Settings?.Shutdown();
		Settings = null;
		registration?.Dispose();
		registration = null;
	}
}
