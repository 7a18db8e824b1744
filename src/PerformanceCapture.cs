/*
 * Records runtime performance to a JSON Lines file, one header line and then one sample line about
 * every five seconds. A Unity component forwards its Update, quit and destroy callbacks to a
 * session object. The session sets itself up on its first Update, then on each later frame adds
 * the frame interval, state counters and profiler recorder totals to the current window. When five
 * seconds have passed it writes a sample with frame, CPU, memory, GC, hardware, agent and patch
 * statistics, then resets the window. Stop takes effect only once and can also be reached through
 * a static shutdown path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace NivalisUnofficialPatch
{
    /// <summary>
    /// Each callback forwards to the session; both OnApplicationQuit and OnDestroy call Stop, which
    /// acts only on its first call, so the order in which they arrive does not matter.
    /// </summary>
    public sealed class PerformanceCapture : MonoBehaviour
    {
        private readonly PerformanceCaptureSession session = new PerformanceCaptureSession();

        /// <summary>
        /// The IL2CPP interop layer uses this constructor to wrap an existing native object pointer
        /// in a managed component.
        /// </summary>
        public PerformanceCapture(IntPtr pointer) : base(pointer)
        {
        }

        public void Update()
        {
            session.Update();
        }

        public void OnApplicationQuit()
        {
            session.Stop();
        }

        public void OnDestroy()
        {
            session.Stop();
        }

        /// <summary>
        /// Lets code that holds no reference to the component stop the session that most recently
        /// initialized.
        /// </summary>
        internal static void Shutdown()
        {
            PerformanceCaptureSession.Shutdown();
        }
    }

    internal sealed class PerformanceCaptureSession
    {
        /// <summary>
        /// Set by Initialize and cleared by Stop only while it still refers to that session, so an
        /// older session that stops later cannot clear a newer one.
        /// </summary>
        private static PerformanceCaptureSession current;

        private readonly Core.FrameWindow frames = new Core.FrameWindow();

        /// <summary>
        /// The recorders, previousEnabled, markerNs and markerBlocks arrays are indexed in parallel
        /// with this list, so their fixed length of 6 must match it.
        /// </summary>
        private readonly string[] markerNames = new string[]
        {
            "Main Thread",
            "Render Thread",
            "GC.Collect",
            "GC.Alloc",
            "Camera.Render",
            "Animators.Update"
        };

        /// <summary>
        /// A null entry means the marker is unavailable; samples then report null for its time and
        /// count instead of zero.
        /// </summary>
        private readonly Recorder[] recorders = new Recorder[6];
        /// <summary>
        /// Each recorder's enabled state before capture, which Stop puts back.
        /// </summary>
        private readonly bool[] previousEnabled = new bool[6];
        private readonly long[] markerNs = new long[6];
        private readonly long[] markerBlocks = new long[6];
        /// <summary>
        /// Collection counts for GC generations 0 to 2 at the last sample, subtracted from the
        /// current counts to give per-window deltas.
        /// </summary>
        private readonly int[] previousGc = new int[3];
        private StreamWriter writer;
        private DiagnosticsProcess process;
        private HardwareCapture hardware;
        private string hardwareStatus;
        /// <summary>
        /// Stopwatch timestamps of the previous frame and the previous sample; both start at the
        /// end of Initialize.
        /// </summary>
        private long lastFrame;
        private long lastSample;
        /// <summary>
        /// Stopwatch ticks spent inside the session's Update callbacks during the current window.
        /// </summary>
        private long captureTicks;
        private int focusedFrames;
        private int gameplayFrames;
        private int pausedFrames;
        private int loadingFrames;
        private double previousCpu;
        /// <summary>
        /// Duration of the previous sample write, reported in the next sample.
        /// </summary>
        private double previousCaptureMs;
        private long previousAllocated;
        private bool initialized;
        private bool stopped;
        private string scene;

        /// <summary>
        /// Time in seconds since startup at which the next character census is due; it starts at
        /// zero, so the first sample always takes a census.
        /// </summary>
        private double nextCensus;
        /// <summary>
        /// The last census stays in this field and is written into every sample until the next
        /// recount replaces it.
        /// </summary>
        private object characterCensus;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
        /// second, 50,000 ticks gives 5.0 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

        /// <summary>
        /// Turns zero or negative counter values into null, so a counter that reports 0 appears as
        /// unavailable in the JSON.
        /// </summary>
        private static long? Available(long value) => value > 0 ? value : (long?)null;

        public void Update()
        {
            // After Stop, every later frame returns here, so a failed or finished capture costs
            // almost nothing.
            if (stopped)
            {
                return;
            }

            // This timestamp is read again in the finally block, so initialization, sampling and
            // error handling all count toward the callback time.
            long callbackStart = Stopwatch.GetTimestamp();
            try
            {
                // The first frame only initializes and records no interval, because lastFrame has
                // no real timestamp until Initialize sets it.
                if (!initialized)
                {
                    Initialize();
                    return;
                }

                long now = Stopwatch.GetTimestamp();
                // Each frame interval is measured from one Update to the next, so it includes
                // waits, loading and VSync.
                frames.Add(Ms(now - lastFrame));
                lastFrame = now;
                if (Application.isFocused)
                {
                    focusedFrames++;
                }

                // The gameplay check covers the case where the scene manager does not exist yet;
                // paused frames are counted only while in gameplay.
                bool game = Nivalis.GameSceneManager.InstanceExist() && Nivalis.GameSceneManager.Instance.IsGame;
                if (game)
                {
                    gameplayFrames++;
                }
                if (game && Nivalis.TimeOfDayManager.InstanceExist() && Nivalis.TimeOfDayManager.Instance.IsPaused)
                {
                    pausedFrames++;
                }

                // A frame counts as loading if gameplay is unloading, a scene is loading or a save
                // file is loading.
                if (Nivalis.GameSceneManager.IsUnloadingGameplay ||
                    (Nivalis.GameSceneManager.InstanceExist() && Nivalis.GameSceneManager.Instance.IsLoading) ||
                    (Nivalis.ManagersBootstrap.InstanceExist() && Nivalis.ManagersBootstrap.Instance.IsLoadingSaveFile))
                {
                    loadingFrames++;
                }

                // Each Update adds the recorder's latest elapsed time and sample count to window
                // totals; recorders that were never obtained are skipped.
                for (int i = 0; i < recorders.Length; i++)
                {
                    Recorder recorder = recorders[i];
                    if (recorder == null)
                    {
                        continue;
                    }

                    markerNs[i] += recorder.elapsedNanoseconds;
                    markerBlocks[i] += recorder.sampleBlockCount;
                }

                // Samples are written only after at least 5000 ms; with frame times of about 16.7
                // ms, that is roughly every 300 frames.
                if (Ms(now - lastSample) < 5000.0)
                {
                    return;
                }

                WriteSample(now, game);
            }
            catch (Exception exception)
            {
                // Any exception, including a failure to create or write the file, ends capture for
                // good instead of failing again on every frame.
                Plugin.ModLog.LogError($"Performance capture stopped after a diagnostics error: {exception}");
                Stop();
            }
            finally
            {
                // WriteSample resets captureTicks to zero before this runs, so the sampling
                // callback's own time falls into the next window's callback total.
                captureTicks += Stopwatch.GetTimestamp() - callbackStart;
            }
        }

        private void Initialize()
        {
            // Registered before any step that can throw, so Shutdown can still reach a session
            // whose initialization failed.
            current = this;
            string directory = Path.Combine(Paths.BepInExRootPath, "diagnostics", "NivalisUnofficialPatch");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(
                directory,
                "performance-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-ffff") + ".jsonl");
            // CreateNew throws if the file already exists, which ends capture through the catch in
            // Update. FileShare.Read lets other programs read the log while it is being written,
            // and the encoding writes no byte-order mark.
            writer = new StreamWriter(new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            process = DiagnosticsProcess.GetCurrentProcess();
            // Hardware counters are sampled separately, and WriteSample reads only the latest
            // snapshot.
            hardware = new HardwareCapture(process.Id);

            // Each recorder is enabled for this session, and its prior state is saved so Stop can
            // restore it.
            for (int i = 0; i < recorders.Length; i++)
            {
                try
                {
                    Recorder recorder = Recorder.Get(markerNames[i]);
                    if (recorder == null || !recorder.isValid)
                    {
                        continue;
                    }

                    recorders[i] = recorder;
                    previousEnabled[i] = recorder.enabled;
                    recorder.enabled = true;
                }
                catch (Exception exception)
                {
                    Plugin.ModLog.LogWarning($"Optional Unity recorder {markerNames[i]} unavailable: {exception}");
                    recorders[i] = null;
                    // A NotSupportedException means the recorder API itself is unavailable, so the
                    // remaining markers are not tried and stay null.
                    if (exception is NotSupportedException)
                    {
                        Plugin.ModLog.LogWarning("Unity recorder API is stripped in this player; remaining optional markers unavailable. Frame intervals and explicit subsystem timings remain enabled.");
                        break;
                    }
                }
            }

            // The session header records plugin and loaded-plugin versions, runtime and GC
            // settings, hardware description and recorder availability. The notes field explains
            // how to read the sample fields.
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                type = "session",
                schema = 2,
                utc = DateTime.UtcNow,
                plugin = typeof(Plugin).Assembly.GetName().Version?.ToString(),
                target_app_id = 25726588,
                executable_sha256 = "DDCA5904A3E8BE8051BA607BD380D86A5CB51C92838C5C7DC381F4BD74331D9F",
                unity = Application.unityVersion,
                gc_mode = GarbageCollector.GCMode.ToString(),
                gc_incremental = GarbageCollector.isIncremental,
                gc_slice_ns = GarbageCollector.incrementalTimeSliceNanoseconds,
                cpu = SystemInfo.processorType,
                logical_processors = Environment.ProcessorCount,
                gpu = SystemInfo.graphicsDeviceName,
                gpu_memory_mb = SystemInfo.graphicsMemorySize,
                ram_mb = SystemInfo.systemMemorySize,
                patch_hooks = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.Values
                    .Select(static info => new
                    {
                        guid = info.Metadata.GUID,
                        assembly_version = info.Metadata.Version.ToString(),
                        informational_version = info.Instance?.GetType().Assembly
                            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    })
                    .ToArray(),
                recorders = markerNames
                    .Select((name, i) => new
                    {
                        marker = name,
                        available = recorders[i] != null
                    })
                    .ToArray(),
                unavailable_counters = new[] { "draw_calls", "setpass_calls", "gpu_frame_ms", "gpu_render_pass_ms", "il2cpp_gc_collection_count" },
                notes = "Frame intervals include waits, loading and VSync. Hook times are inclusive wall times. Unity marker time/count is null if unavailable; it is not a draw count. CoreCLR GC describes mods, not IL2CPP. Native managed-memory queries use Unity's legacy Mono-named API. Census is a snapshot, not a GPU submission count. Windows PDH samples GPU engine utilization and graphics memory asynchronously at one-second intervals. hardware contains its own UTC, interval and availability status; do not treat it as a five-second average or GPU frame time. DXGI local/nonlocal usage and budgets query node 0 of each hardware adapter in this process. Local is VRAM on discrete GPUs, system RAM on UMA. PDH process memory is raw supporting data only; Windows counters can have OS accounting errors. Adapter memory includes other applications. Shared graphics memory uses system RAM and is not additional physical VRAM. Maximum 64 MiB per session."
            }));
            // Flushed at once so the header is on disk even if the game exits before the first
            // sample.
            writer.Flush();

            // Baselines for the first sample's CPU, allocation and GC deltas.
            previousCpu = process.TotalProcessorTime.TotalMilliseconds;
            previousAllocated = GC.GetTotalAllocatedBytes(false);
            for (int i = 0; i < 3; i++)
            {
                previousGc[i] = GC.CollectionCount(i);
            }
            scene = SceneManager.GetActiveScene().name;
            // Both timers start here, so the first frame interval and the first five-second window
            // begin when initialization ends.
            lastSample = lastFrame = Stopwatch.GetTimestamp();
            // Clears timings gathered before capture began and enables recording in the timing
            // hooks.
            PerformanceTimings.Clear();
            PerformanceTimings.Enabled = true;
            initialized = true;
            Plugin.ModLog.LogInfo($"Performance capture active: {file}. Five-second samples; unavailable native counters stay null. No per-frame console output.");
        }

        private void WriteSample(long now, bool gameplay)
        {
            // The cost of writing this sample is measured from here and reported in the next
            // sample.
            long apiStart = Stopwatch.GetTimestamp();
            double elapsedMs = Ms(now - lastSample);
            // Dropped frames are added to the retained count, so frame counts and ratios cover
            // every frame in the window.
            int frameCount = frames.Count + frames.Dropped;
            // Sorting comes before the percentile, maximum and sum reads below.
            frames.Sort();
            process.Refresh();
            double currentCpu = process.TotalProcessorTime.TotalMilliseconds;
            long allocated = GC.GetTotalAllocatedBytes(false);
            int[] gcDelta = new int[3];
            for (int generation = 0; generation < gcDelta.Length; generation++)
            {
                // Each generation's delta is the change since the last sample; the stored count is
                // updated right away for the next window.
                int count = GC.CollectionCount(generation);
                gcDelta[generation] = count - previousGc[generation];
                previousGc[generation] = count;
            }

            Scene activeScene = SceneManager.GetActiveScene();
            string sceneName = activeScene.name;
            int enabled = 0, visible = 0, nearby = 0;
            int managedActors = Nivalis.GhostSystem.Ai.Agent.instances?.Count ?? 0;
            Camera camera = Camera.main;
            Vector3 cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            // The full character census is costly, so it is taken only when the scene has changed
            // since the last sample or when 30 seconds have passed since the last census.
            bool recountCharacters = scene != sceneName || Time.realtimeSinceStartupAsDouble >= nextCensus;
            int lodGroups = 0, skinned = 0, renderersEnabled = 0, renderersVisible = 0;
            int manualUpdates = 0, animators = 0, alwaysAnimate = 0;
            long vertices = 0, bones = 0;
            if (Nivalis.GhostSystem.Ai.Agent.instances != null)
            {
                foreach (Nivalis.GhostSystem.Ai.Agent agent in Nivalis.GhostSystem.Ai.Agent.instances)
                {
                    if (agent == null || !agent.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    enabled++;
                    if (agent.Visible)
                    {
                        visible++;
                    }

                    // 625 is 25 squared, so this counts agents within 25 metres of the main camera
                    // without taking a square root.
                    if (camera != null && (agent.transform.position - cameraPosition).sqrMagnitude <= 625f)
                    {
                        nearby++;
                    }

                    // Without a recount, the loop only updates the cheap enabled, visible and
                    // nearby counts.
                    if (!recountCharacters)
                    {
                        continue;
                    }

                    Nivalis.Character character = agent.Character;
                    if (character == null)
                    {
                        continue;
                    }

                    // A character counts once if it has an LOD group above it or anywhere below
                    // it, inactive children included.
                    if (character.GetComponentInParent<LODGroup>() != null ||
                        character.GetComponentsInChildren<LODGroup>(true).Length > 0)
                    {
                        lodGroups++;
                    }

                    foreach (SkinnedMeshRenderer renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        skinned++;
                        if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                        {
                            renderersEnabled++;
                        }
                        if (renderer.isVisible)
                        {
                            renderersVisible++;
                        }
                        if (renderer.updateWhenOffscreen)
                        {
                            manualUpdates++;
                        }
                        // Vertex and bone totals are summed over all skinned renderers, visible or
                        // not; a missing mesh adds zero.
                        vertices += renderer.sharedMesh != null ? renderer.sharedMesh.vertexCount : 0;
                        bones += renderer.bones?.Length ?? 0;
                    }

                    foreach (Animator animator in character.GetComponentsInChildren<Animator>(true))
                    {
                        animators++;
                        if (animator.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                        {
                            alwaysAnimate++;
                        }
                    }
                }
            }

            if (recountCharacters)
            {
                characterCensus = new
                {
                    utc = DateTime.UtcNow,
                    managed_enabled = enabled,
                    float_lod_groups = lodGroups,
                    skinned_renderers = skinned,
                    skinned_renderers_enabled = renderersEnabled,
                    skinned_renderers_visible = renderersVisible,
                    manual_update_renderers = manualUpdates,
                    vertices,
                    bones,
                    animators,
                    always_animate_animators = alwaysAnimate
                };
                // The next census becomes due 30 real seconds from now, independent of the
                // five-second sample timer.
                nextCensus = Time.realtimeSinceStartupAsDouble + 30.0;
            }

            // The per-frame average divides each hook's window total by frameCount; for example,
            // 40 ms over 300 frames gives about 0.133 ms.
            var hookTimings = PerformanceTimings.Names
                .Select((name, i) => new
                {
                    hook = name,
                    calls = PerformanceTimings.Calls[i],
                    total_ms = Ms(PerformanceTimings.Ticks[i]),
                    max_ms = Ms(PerformanceTimings.MaxTicks[i]),
                    avgms_per_frame = Ms(PerformanceTimings.Ticks[i]) / frameCount
                })
                .ToArray();
            // Recorder times are in nanoseconds; 2,500,000 ns becomes 2.5 ms.
            var markers = markerNames
                .Select((name, i) => new
                {
                    marker = name,
                    main_ms = recorders[i] != null ? markerNs[i] / 1_000_000.0 : (double?)null,
                    samples = recorders[i] != null ? markerBlocks[i] : (long?)null
                })
                .ToArray();
            HardwareCapture.Snapshot hardwareSample = hardware.Latest;
            // The hardware snapshot has its own timestamp, and its age decides whether its derived
            // values are reported.
            double hardwareAgeMs = (DateTime.UtcNow - hardwareSample.Utc).TotalMilliseconds;
            // A snapshot older than 3 seconds, or one with a negative age, is treated as stale;
            // the derived GPU and RAM fields are then null, but the raw snapshot is still written.
            bool sampleFresh = hardwareAgeMs >= 0 && hardwareAgeMs <= 3000;
            string hardwareState = $"GPU={hardwareSample.GpuEngines.Status}; DXGI memory={hardwareSample.GraphicsMemory.Status}; RAM={hardwareSample.RamStatus}";
            // Counter status is logged only when it changes, not with every sample.
            if (hardwareStatus != hardwareState)
            {
                Plugin.ModLog.LogInfo($"Performance hardware counters: {hardwareState}");
                hardwareStatus = hardwareState;
            }
            // scene_loaded compares against the scene name stored at the last sample, which is
            // updated only after this write. cpu_delta_ms is CPU milliseconds per elapsed
            // millisecond; for example, 10,000 CPU ms in 5,000 ms is 2.0, which on 8 processors
            // gives 25 percent.
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                type = "sample",
                utc = DateTime.UtcNow,
                scene = sceneName,
                scene_loaded = scene != sceneName,
                window_seconds = elapsedMs,
                simulated_minutes = Nivalis.TimeOfDayManager.InstanceExist() ? (long)Nivalis.TimeOfDayManager.TotalGameSeconds : (long?)null,
                frames = frameCount,
                dropped_frames = frames.Dropped,
                fps_avg = frameCount * 1000.0 / frames.Sum,
                frame_ms_p50 = frames.Percentile(0.50),
                frame_ms_p95 = frames.Percentile(0.95),
                frame_ms_p99 = frames.Percentile(0.99),
                frame_ms_max = frames.Maximum,
                hitches_ge_50ms = frames.Hitches50,
                focused = (double)focusedFrames / frameCount,
                gameplay = (double)gameplayFrames / frameCount,
                paused = (double)pausedFrames / frameCount,
                loading_or_unload = (double)loadingFrames / frameCount,
                cpu_delta_ms = (currentCpu - previousCpu) / elapsedMs,
                cpu_percent_approx = (currentCpu - previousCpu) / elapsedMs / Environment.ProcessorCount * 100,
                hardware = hardwareSample,
                hardware_sample_age_ms = hardwareAgeMs,
                hardware_sample_fresh = sampleFresh,
                gpu_engine_utilization_percent_max = sampleFresh ? HardwareCapture.Maximum(hardwareSample.GpuEngines) : null,
                gpu_local_memory_usage_percent = sampleFresh ? DxgiMemoryCapture.Usage(hardwareSample.GraphicsMemory, local: true) : null,
                gpu_nonlocal_memory_usage_percent = sampleFresh ? DxgiMemoryCapture.Usage(hardwareSample.GraphicsMemory, local: false) : null,
                system_ram_total_bytes = sampleFresh ? hardwareSample.SystemRamTotalBytes : null,
                system_ram_available_bytes = sampleFresh ? hardwareSample.SystemRamAvailableBytes : null,
                process_working_set_bytes = process.WorkingSet64,
                process_private_bytes = process.PrivateMemorySize64,
                unity_total_allocated_bytes = Available(Profiler.GetTotalAllocatedMemoryLong()),
                unity_total_reserved_bytes = Available(Profiler.GetTotalReservedMemoryLong()),
                unity_mono_used_bytes = Available(Profiler.GetMonoUsedSizeLong()),
                unity_mono_heap_bytes = Available(Profiler.GetMonoHeapSizeLong()),
                managed_heap_bytes = GC.GetTotalMemory(false),
                managed_allocation_bytes = allocated - previousAllocated,
                gc_collections_delta = gcDelta,
                native_registered_agents = Nivalis.GhostSystem.GhostManager.HasInstance ? Nivalis.GhostSystem.GhostManager.Instance._agentGhosts.Count : (int?)null,
                managed_active_agents = managedActors,
                enabled_agent_representations = enabled,
                visible_agent_representations = visible,
                agent_representations_within_25m = camera != null ? nearby : (int?)null,
                character_census = characterCensus,
                hooks = hookTimings,
                markers,
                capture_callback_previous_interval_ms = previousCaptureMs,
                capture_callback_ms = Ms(captureTicks),
                render_texture_destroyed = RenderTextureCleanup.Destroyed,
                rendering_optimizations = new
                {
                    running = RenderingOptimizations.Running,
                    simple_wet = RenderingOptions.SimpleWet.Value,
                    reduced_rain = RenderingOptions.ReducedRain.Value,
                    wet_materials = RenderingOptimizations.WetMaterials,
                    corrected_lods = RenderingOptimizations.CorrectedLods,
                    umbrellas = RenderingOptimizations.UmbrellaCount,
                    open_umbrellas = RenderingOptimizations.OpenUmbrellas,
                    rain_dry_bypasses = RainQualityPatch.DryBypasses,
                    rain_reduced_passes = RainQualityPatch.ReducedPasses
                },
                scene_navigation_corrections = SceneLifecyclePatches.NavigationCorrections,
                scene_navigation_unresolved = SceneLifecyclePatches.NavigationUnresolved,
                cursor_fallbacks = SceneLifecyclePatches.CursorFallbacks,
                store_purchases_completed = PurchasingPatches.Completed,
                light_updates_skipped = LightingPatches.Skipped,
                volumetric_preserved_updates = VolumetricPatches.Reused,
                screenshot_width = Screen.width,
                screenshot_height = Screen.height,
                quality_level = QualitySettings.GetQualityLevel(),
                vsync_count = QualitySettings.vSyncCount,
                target_frame_rate = Application.targetFrameRate,
                lod_bias = QualitySettings.lodBias,
                shadow_distance = QualitySettings.shadowDistance
            }));
            // Each sample is flushed, so the file is complete up to the last sample if the process
            // ends abruptly.
            writer.Flush();

            // The baselines and counters are reset only after a successful write; if serialization
            // throws, the catch in Update stops capture first.
            previousCpu = currentCpu;
            previousAllocated = allocated;
            lastSample = now;
            scene = sceneName;
            frames.Clear();
            focusedFrames = gameplayFrames = pausedFrames = loadingFrames = 0;
            PerformanceTimings.Clear();
            Array.Clear(markerNs, 0, markerNs.Length);
            Array.Clear(markerBlocks, 0, markerBlocks.Length);
            captureTicks = 0;
            // Covers the whole sample write, including serialization, flushing and the resets
            // above.
            previousCaptureMs = Ms(Stopwatch.GetTimestamp() - apiStart);
            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, and it is checked after writing,
            // so the file can end slightly past it.
            if (writer.BaseStream.Position >= 64L * 1024u * 1024u)
            {
                Plugin.ModLog.LogWarning("Performance capture reached its 64 MiB session limit; capture stopped, gameplay continues.");
                Stop();
            }
        }

        internal static void Shutdown()
        {
            // No effect if no session has initialized or the active one has already stopped.
            current?.Stop();
        }

        internal void Stop()
        {
            // This flag makes Stop act only once and also makes later Update calls return
            // immediately.
            if (stopped)
            {
                return;
            }
            stopped = true;
            // Turned off first so timing hooks stop recording while resources are released.
            PerformanceTimings.Enabled = false;
            hardware?.Dispose();
            hardware = null;
            // Each recorder is restored and cleared separately, so a failure on one does not stop
            // the rest.
            for (int i = 0; i < recorders.Length; i++)
            {
                try
                {
                    Recorder recorder = recorders[i];
                    if (recorder != null)
                    {
                        recorder.enabled = previousEnabled[i];
                    }
                }
                catch (Exception exception)
                {
                    Plugin.ModLog.LogError($"Unable to restore profiler marker {markerNames[i]}: {exception}");
                }
                recorders[i] = null;
            }

            try
            {
                // Disposing the writer flushes any buffered text and closes the file; failures are
                // logged rather than rethrown, so the remaining cleanup still runs.
                writer?.Dispose();
            }
            catch (Exception exception)
            {
                Plugin.ModLog.LogError($"Unable to close performance capture: {exception}");
            }
            writer = null;
            process?.Dispose();
            process = null;
            // Clears the static reference only if no newer session has replaced it.
            if (current == this)
            {
                current = null;
            }
        }
    }
}
