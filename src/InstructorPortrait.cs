/*
 * Supplies the picture and display name for a dialogue speaker's portrait, built lazily on first
 * use from one of three sources: a static image from the game database, a copy of an instructor
 * prefab whose own camera renders into a private render texture, or a crew member's live avatar or
 * stock EVA/IVA picture. DisplayName, Texture, IsSignalLost and Tick each call EnsureInitialized
 * first, and it runs once. On any setup failure the portrait switches to an animated grey-noise
 * "signal lost" texture. Tick must run every frame to replay the emote, step the animation by hand
 * while the game is paused, render the camera and refresh the noise or crew picture. Dispose frees
 * only what this instance created, because the static textures and material are shared by every
 * portrait.
 */
using ContractConfigurator;
using KSP.Localization;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ChatterBox
{
    internal sealed class InstructorPortrait : IDisposable
    {
        /// <summary>
        /// Holds the same fifteen names that ResolveAnimation matches (ordinal, case-sensitive). A
        /// configured name outside this list resolves to no emote.
        /// </summary>
        internal static readonly string[] SupportedAnimationNames = new[] {
            "idle",
            "idle_lookAround",
            "idle_sigh",
            "idle_wonder",
            "true_thumbUp",
            "true_thumbsUp",
            "true_nodA",
            "true_nodB",
            "true_smileA",
            "true_smileB",
            "false_disappointed",
            "false_disagreeA",
            "false_disagreeB",
            "false_disagreeC",
            "false_sadA"
        };

        private readonly CharacterConfig config;

        private KerbalInstructor instructor;
        private Texture2D staticTexture;
        private Texture kerbalTexture;
        private RenderTexture renderTexture;
        private GameObject lightObject;
        private CharacterAnimationState animationState;
        private ProtoCrewMember kerbal;
        private bool kerbalSelected;
        private float nextKerbalCheck;
        /// <summary>
        /// Starts at MaxValue, so Tick never replays an emote until one has been played and a real
        /// deadline has been set.
        /// </summary>
        private float nextAnimationTime = float.MaxValue;
        /// <summary>
        /// NaN means "not sampled yet". The first call to UpdateInstructorAnimation only records a
        /// baseline and does not advance the animation.
        /// </summary>
        private float lastAnimationSampleTime = float.NaN;
        /// <summary>
        /// Set at the start of EnsureInitialized, so setup runs at most once, even when it fails or
        /// when DisplayName re-enters it.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// True once the portrait has given up on a live source: a failed setup, or kerbal mode
        /// with no usable texture.
        /// </summary>
        private bool staticRendering;
        private bool signalLost;
        private bool warningLogged;

        private static Material portraitMaterial;
        private static Texture2D fallbackTexture;
        private static float nextFallbackTextureUpdate;
        /// <summary>
        /// Shared by all portraits and only ever grows. Each new instructor copy is therefore
        /// placed 25 units further along x than the one before it.
        /// </summary>
        private static float offset;
        private static bool kerbalTexturesLoaded;

        private static Texture evaAcFemale;
        private static Texture evaAcMale;
        private static Texture evaKerbinFemale;
        private static Texture evaKerbinMale;
        private static Texture evaSpaceFemale;
        private static Texture evaSpaceMale;
        private static Texture ivaFemale;
        private static Texture ivaMale;

        public InstructorPortrait(CharacterConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Picks the first available name in this order: explicit config name, selected crew
        /// member, config name, named selector as typed, localized instructor name, file name of
        /// the image or model. It returns null when none of these exist.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (config == null)
                {
                    return "Unknown";
                }

                // Setup must run before the checks below, because the crew member and the
                // instructor copy are only chosen there.
                EnsureInitialized();

                if (config.HasExplicitName && !string.IsNullOrEmpty(config.Name))
                {
                    return config.Name;
                }

                if (kerbal != null && !string.IsNullOrEmpty(kerbal.name))
                {
                    return kerbal.name;
                }

                if (!string.IsNullOrEmpty(config.Name))
                {
                    return config.Name;
                }

                // A selector naming a kerbal is shown as typed, even when no such kerbal was found
                // in the roster.
                if (IsNamedKerbalSelector(config.KerbalSelector))
                {
                    return config.KerbalSelector.Trim();
                }

                if (instructor != null)
                {
                    return Localizer.GetStringByTag(instructor.CharacterName);
                }

                if (!string.IsNullOrEmpty(config.Image))
                {
                    return DeriveNameForLabel(config.Image);
                }

                if (!string.IsNullOrEmpty(config.Model))
                {
                    return DeriveNameForLabel(config.Model);
                }

                return null;
            }
        }

        /// <summary>
        /// Picks the first available texture in this order: crew picture, static image or fallback
        /// noise, live render texture, and finally the shared fallback.
        /// </summary>
        public Texture Texture
        {
            get
            {
                EnsureInitialized();
                if (kerbalTexture != null)
                {
                    return kerbalTexture;
                }

                if (staticTexture != null)
                {
                    return staticTexture;
                }

                if (renderTexture != null)
                {
                    return renderTexture;
                }

                return GetFallbackTexture();
            }
        }

        public bool IsStaticImage
        {
            // True whenever an image is configured, even if loading it failed. It is also true for
            // kerbal mode after falling back.
            get { return staticRendering || (config != null && !string.IsNullOrEmpty(config.Image)); }
        }

        public bool IsKerbalPortrait
        {
            get { return config != null && config.SourceMode == PortraitSourceMode.Kerbal; }
        }

        public bool IsSignalLost
        {
            get
            {
                EnsureInitialized();
                return signalLost;
            }
        }

        public static Material PortraitMaterial
        {
            get
            {
                // Borrowed once from the stock instructor prefab. If the prefab or its component
                // is missing, the field stays null and the lookup is retried on the next get.
                if (portraitMaterial == null)
                {
                    GameObject prefab = AssetBase.GetPrefab("Instructor_Gene");
                    var prefabInstructor = prefab != null ? prefab.GetComponent<KerbalInstructor>() : null;
                    if (prefabInstructor != null)
                    {
                        portraitMaterial = prefabInstructor.PortraitRenderMaterial;
                    }
                }

                return portraitMaterial;
            }
        }

        public void Tick()
        {
            EnsureInitialized();

            // Refreshes the noise at most every 0.08 s. The texture is shared, so the refresh time
            // is shared too.
            if (signalLost)
            {
                UpdateFallbackTexture();
            }

            // Crew portraits have no model to animate. They only re-evaluate which picture to
            // show, then return.
            if (IsKerbalPortrait)
            {
                UpdateKerbalTexture();
                return;
            }

            if (instructor == null)
            {
                return;
            }

            // Replays the emote each time its clip length has elapsed on the unscaled clock. For
            // example, a 3 s clip started at t=10 replays at t≥13.
            if (animationState != null && nextAnimationTime <= Time.unscaledTime)
            {
                instructor.PlayEmote(animationState);

                if (animationState.audioClip != null)
                {
                    // Clears the clip on the resolved state after playing, so later replays of
                    // that state carry no audio.
                    animationState.audioClip = null;
                }

                nextAnimationTime = Time.unscaledTime + animationState.clip.length;
            }

            // Steps the animation by hand. This only does anything while Time.timeScale is zero.
            UpdateInstructorAnimation();

            // The camera is rendered explicitly each tick so the render texture reflects the
            // current pose.
            if (instructor.instructorCamera != null)
            {
                instructor.instructorCamera.Render();
            }
        }

        /// <summary>
        /// Destroys only objects this instance created. It can also run during setup through
        /// UseFallbackTexture.
        /// </summary>
        public void Dispose()
        {
            if (instructor != null)
            {
                UnityEngine.Object.Destroy(instructor.gameObject);
                instructor = null;
            }

            if (lightObject != null)
            {
                UnityEngine.Object.Destroy(lightObject);
                lightObject = null;
            }

            if (renderTexture != null)
            {
                renderTexture.Release();
                UnityEngine.Object.Destroy(renderTexture);
                renderTexture = null;
            }

            // Only the reference is dropped. Crew textures are shared statics or the kerbal's own
            // avatar and are not destroyed here.
            kerbalTexture = null;
        }

        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;

            if (config == null)
            {
                UseFallbackTexture("Speaker portrait configuration was null.");
                return;
            }

            // An image setting takes precedence over the kerbal and model settings, even if the
            // image cannot be found.
            if (!string.IsNullOrEmpty(config.Image))
            {
                // The database lookup expects a path relative to GameData with no extension, which
                // NormalizeImagePath produces.
                string normalizedImagePath = NormalizeImagePath(config.Image);
                GameDatabase gameDatabase = GameDatabase.Instance;
                staticTexture = gameDatabase != null ? gameDatabase.GetTexture(normalizedImagePath, false) : null;

                if (staticTexture == null)
                {
                    UseFallbackTexture("Could not find dialogue image '{0}'.", config.Image);
                }
                return;
            }

            // Kerbal mode needs no prefab. It selects a crew member once and picks an initial
            // picture immediately.
            if (config.SourceMode == PortraitSourceMode.Kerbal)
            {
                LoadKerbalTextures();
                SelectKerbal();
                UpdateKerbalTexture();
                // Can still be null when the kerbal's live avatar texture is null. That case shows
                // the shared noise but does not set signalLost.
                if (kerbalTexture == null)
                {
                    kerbalTexture = GetFallbackTexture();
                    staticRendering = true;
                }
                return;
            }

            if (string.IsNullOrEmpty(config.Model))
            {
                // DisplayName re-enters EnsureInitialized safely here because initialized is
                // already true. DisplayName may return null, hence the chain of fallbacks.
                UseFallbackTexture("No instructor prefab was configured for '{0}'.", DisplayName ?? config.Name ?? "speaker");
                return;
            }

            GameObject prefab = AssetBase.GetPrefab(config.Model);
            if (prefab == null)
            {
                UseFallbackTexture("Could not find instructor prefab '{0}'.", config.Model);
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab);
            // The prefab is copied so each portrait owns its own instructor. The copy is destroyed
            // again if it lacks the component.
            instructor = instance != null ? instance.GetComponent<KerbalInstructor>() : null;

            if (instructor == null)
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }

                UseFallbackTexture("Instructor prefab '{0}' does not contain a KerbalInstructor component.", config.Model);
                return;
            }

            if (instructor.instructorCamera == null)
            {
                // The instructor is already assigned here, so UseFallbackTexture disposes the copy
                // before switching to the noise texture.
                UseFallbackTexture("Instructor prefab '{0}' is missing its portrait camera.", config.Model);
                return;
            }

            // A private 128×128 target, so several portraits can render at once without sharing
            // the stock instructor output.
            renderTexture = new RenderTexture(128, 128, 8);
            instructor.instructorCamera.targetTexture = renderTexture;
            instructor.instructorCamera.ResetAspect();

            // The prefab's lights named "mainlight" and "backlight" are removed. A single grey
            // fill light placed at the camera replaces them further down.
            Light mainLight = instructor.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "mainlight");
            if (mainLight != null)
            {
                UnityEngine.Object.Destroy(mainLight);
            }

            Light backLight = instructor.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "backlight");
            if (backLight != null)
            {
                UnityEngine.Object.Destroy(backLight);
            }

            offset += 25f;
            // Moves this copy away from earlier ones, so each camera sees only its own instructor.
            instructor.gameObject.transform.Translate(offset, 0, 0);

            lightObject = new GameObject("ChatterBoxPortraitLight");
            Light fillLight = lightObject.AddComponent<Light>();
            fillLight.color = new Color(0.4f, 0.4f, 0.4f);
            lightObject.transform.position = instructor.instructorCamera.transform.position;

            instructor.SetupAnimations();

            // Both animation systems are set to keep running on unscaled time and when off-screen,
            // so the portrait still moves while the game is paused.
            Animator animator = instructor.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            }

            if (instructor.anim != null)
            {
                instructor.anim.cullingType = AnimationCullingType.AlwaysAnimate;
            }

            // A null result, from an empty or unknown name, leaves nextAnimationTime at MaxValue,
            // so no emote is ever played or replayed.
            animationState = ResolveAnimation(instructor, config.Animation);
            if (animationState != null)
            {
                instructor.PlayEmote(animationState);

                if (animationState.audioClip != null)
                {
                    animationState.audioClip = null;
                }

                // Schedules the first replay and sets the baseline for manual stepping.
                nextAnimationTime = Time.unscaledTime + animationState.clip.length;
                lastAnimationSampleTime = Time.unscaledTime;
            }

            // An initial render gives the texture content before the first Tick.
            if (instructor.instructorCamera != null)
            {
                instructor.instructorCamera.Render();
            }
        }

        /// <summary>
        /// Advances the legacy animation by real elapsed time while Time.timeScale is zero. In that
        /// state the usual playback does not move, so the state's time is stepped and sampled
        /// directly.
        /// </summary>
        private void UpdateInstructorAnimation()
        {
            if (instructor == null || animationState == null || Time.timeScale > 0f)
            {
                return;
            }

            float now = Time.unscaledTime;
            // The first paused call only records the time, so no large jump accumulated since
            // setup is applied.
            if (float.IsNaN(lastAnimationSampleTime))
            {
                lastAnimationSampleTime = now;
                return;
            }

            // Clamped at zero and skipped when zero, so repeated calls within the same frame do
            // not advance the animation.
            float deltaTime = Mathf.Max(0f, now - lastAnimationSampleTime);
            lastAnimationSampleTime = now;
            if (deltaTime <= 0f)
            {
                return;
            }

            Animator animator = instructor.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.Update(deltaTime);
            }

            if (instructor.anim == null || animationState.clip == null)
            {
                return;
            }

            // Looks the state up by its own name, then by clip name. If neither is in the
            // Animation component, nothing is sampled.
            AnimationState playingState = instructor.anim[animationState.name] ?? instructor.anim[animationState.clip.name];
            if (playingState == null)
            {
                return;
            }

            // The floor avoids dividing or wrapping by zero for an empty clip.
            float length = Mathf.Max(0.0001f, animationState.clip.length);
            // A zero speed plays at 1 and a negative speed plays forward at its magnitude. For
            // example, -0.5 advances 0.5 s per real second.
            float speed = Mathf.Approximately(animationState.speed, 0f) ? 1f : Mathf.Abs(animationState.speed);

            playingState.enabled = true;
            // A non-positive weight is treated as full weight, so the sampled pose is visible.
            playingState.weight = animationState.weight > 0f ? animationState.weight : 1f;
            playingState.time += deltaTime * speed;
            playingState.wrapMode = animationState.wrapMode;

            // Once and ClampForever hold on the last frame; other modes wrap. For example, length
            // 2, time 1.9 plus a delta of 0.2 gives 2.1, which wraps to 0.1 or clamps to 2.
            switch (animationState.wrapMode)
            {
                case WrapMode.Once:
                case WrapMode.ClampForever:
                    playingState.time = Mathf.Min(playingState.time, length);
                    break;
                default:
                    playingState.time = Mathf.Repeat(playingState.time, length);
                    break;
            }

            instructor.anim.Sample();
        }

        /// <summary>
        /// Chooses the crew member once per portrait. Later calls return at once, even if nothing
        /// was found or the game was not loaded yet.
        /// </summary>
        private void SelectKerbal()
        {
            if (kerbalSelected)
            {
                return;
            }

            kerbalSelected = true;

            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null)
            {
                return;
            }

            int crewIndex;
            // A "CrewN" selector takes the Nth crew member of the active vessel after exclusions.
            // When there is no active vessel, no one is chosen at this step.
            if (TryResolveCrewSelector(config.KerbalSelector, out crewIndex))
            {
                if (FlightGlobals.ActiveVessel != null)
                {
                    kerbal = FlightGlobals.ActiveVessel.GetVesselCrew()
                        .Where(pcm => !config.ExcludeNames.Contains(pcm.name))
                        .ElementAtOrDefault(crewIndex);
                }
            }
            else if (IsNamedKerbalSelector(config.KerbalSelector))
            {
                // Any other non-boolean selector is treated as an exact roster name.
                kerbal = FindKerbalByName(config.KerbalSelector.Trim());
            }
            else if (FlightGlobals.ActiveVessel != null)
            {
                // With no usable selector, config.CrewIndex is used, with negative values treated
                // as 0.
                int activeCrewIndex = config.CrewIndex < 0 ? 0 : config.CrewIndex;
                kerbal = FlightGlobals.ActiveVessel.GetVesselCrew()
                    .Where(pcm => !config.ExcludeNames.Contains(pcm.name))
                    .ElementAtOrDefault(activeCrewIndex);
            }

            // A failed name lookup stays empty on purpose. Every other failure falls back to the
            // first non-excluded roster kerbal of the configured gender.
            if (kerbal == null && !IsNamedKerbalSelector(config.KerbalSelector))
            {
                kerbal = HighLogic.CurrentGame.CrewRoster.AllKerbals()
                    .Where(pcm => !config.ExcludeNames.Contains(pcm.name) && pcm.gender == config.KerbalGender)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Re-chooses the crew picture when there is none yet, every 0.5 s of fixed time, or at
        /// once when the kerbal's live model is gone while a render texture is still shown.
        /// </summary>
        private void UpdateKerbalTexture()
        {
            LoadKerbalTextures();
            SelectKerbal();

            if (kerbalTexture == null || ((kerbal != null && kerbal.KerbalRef == null && kerbalTexture is RenderTexture) || nextKerbalCheck < Time.fixedTime))
            {
                // Fixed time does not advance while the game is paused, so the periodic refresh
                // stops then. The first call always refreshes because the texture starts null.
                nextKerbalCheck = Time.fixedTime + 0.5f;

                if (kerbal == null)
                {
                    // With no kerbal found, the generic picture is chosen by the configured
                    // gender.
                    kerbalTexture = config.KerbalGender == ProtoCrewMember.Gender.Male ? evaAcMale : evaAcFemale;
                }
                else if (kerbal.KerbalRef != null)
                {
                    // A kerbal with a live in-scene model shows its own avatar texture.
                    kerbalTexture = kerbal.KerbalRef.avatarTexture;
                }
                else
                {
                    Vessel vessel = null;
                    // Only assigned kerbals are searched for in loaded vessels. Any other status
                    // falls through to the generic picture.
                    if (kerbal.rosterStatus == ProtoCrewMember.RosterStatus.Assigned)
                    {
                        vessel = FlightGlobals.Vessels.FirstOrDefault(v => v.GetVesselCrew().Contains(kerbal));
                    }

                    if (vessel == null)
                    {
                        kerbalTexture = kerbal.gender == ProtoCrewMember.Gender.Male ? evaAcMale : evaAcFemale;
                        return;
                    }

                    if (!vessel.isEVA)
                    {
                        kerbalTexture = kerbal.gender == ProtoCrewMember.Gender.Male ? ivaMale : ivaFemale;
                    }
                    else if (vessel.mainBody != null && vessel.mainBody.isHomeWorld && vessel.altitude < vessel.mainBody.atmosphereDepth / 2d)
                    {
                        // The home-world suit picture is used below half the atmosphere depth. For
                        // example, a depth of 70000 gives a threshold of 35000.
                        kerbalTexture = kerbal.gender == ProtoCrewMember.Gender.Male ? evaKerbinMale : evaKerbinFemale;
                    }
                    else
                    {
                        kerbalTexture = kerbal.gender == ProtoCrewMember.Gender.Male ? evaSpaceMale : evaSpaceFemale;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the eight stock crew pictures into shared statics. The flag is set first, so
        /// loading is attempted only once per session and anything missing then stays the noise
        /// texture.
        /// </summary>
        private static void LoadKerbalTextures()
        {
            if (kerbalTexturesLoaded)
            {
                return;
            }

            kerbalTexturesLoaded = true;

            GameDatabase gameDatabase = GameDatabase.Instance;
            evaAcFemale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_ac_female", false) : null;
            evaAcMale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_ac_male", false) : null;
            evaKerbinFemale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_kerbin_female", false) : null;
            evaKerbinMale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_kerbin_male", false) : null;
            evaSpaceFemale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_space_female", false) : null;
            evaSpaceMale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/eva_space_male", false) : null;
            ivaFemale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/iva_female", false) : null;
            ivaMale = gameDatabase != null ? gameDatabase.GetTexture("ContractConfigurator/ui/iva_male", false) : null;

            // Any picture not found is replaced by the shared noise texture, so
            // UpdateKerbalTexture never assigns null from these fields.
            var fallback = GetFallbackTexture();
            evaAcFemale = evaAcFemale ?? fallback;
            evaAcMale = evaAcMale ?? fallback;
            evaKerbinFemale = evaKerbinFemale ?? fallback;
            evaKerbinMale = evaKerbinMale ?? fallback;
            evaSpaceFemale = evaSpaceFemale ?? fallback;
            evaSpaceMale = evaSpaceMale ?? fallback;
            ivaFemale = ivaFemale ?? fallback;
            ivaMale = ivaMale ?? fallback;
        }

        /// <summary>
        /// Converts a configured path to a database key. For example, "GameData\Mod\Img.PNG"
        /// becomes "Mod/Img".
        /// </summary>
        private static string NormalizeImagePath(string rawPath)
        {
            if (string.IsNullOrEmpty(rawPath))
            {
                return null;
            }

            string normalized = rawPath.Trim().Replace('\\', '/');
            if (normalized.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("GameData/".Length);
            }

            // Only the first matching extension is stripped. For example, "a.png.dds" becomes
            // "a.png".
            string[] extensions = new[] { ".png", ".dds", ".jpg", ".jpeg", ".tga" };
            foreach (string extension in extensions)
            {
                if (normalized.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized.Substring(0, normalized.Length - extension.Length);
                    break;
                }
            }

            return normalized;
        }

        /// <summary>
        /// Turns a path into a readable label. For example, "Flags/my_image-01.png" becomes "my
        /// image 01".
        /// </summary>
        internal static string DeriveNameForLabel(string rawPath)
        {
            if (string.IsNullOrEmpty(rawPath))
            {
                return null;
            }

            string normalized = rawPath.Trim().Replace('\\', '/');
            int slashIndex = normalized.LastIndexOf('/');
            // A trailing slash keeps the whole string, because nothing follows it.
            if (slashIndex >= 0 && slashIndex < normalized.Length - 1)
            {
                normalized = normalized.Substring(slashIndex + 1);
            }

            int dotIndex = normalized.LastIndexOf('.');
            // A dot at index 0 is kept, so ".hidden" stays ".hidden".
            if (dotIndex > 0)
            {
                normalized = normalized.Substring(0, dotIndex);
            }

            return normalized.Replace('_', ' ').Replace('-', ' ').Trim();
        }

        /// <summary>
        /// True for any non-empty selector that is neither "true"/"false" (any case) nor a valid
        /// "CrewN". For example, "Crew" and "Crew-1" count as names.
        /// </summary>
        private static bool IsNamedKerbalSelector(string selector)
        {
            if (string.IsNullOrEmpty(selector))
            {
                return false;
            }

            string normalized = selector.Trim();
            if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int crewIndex;
            return !TryResolveCrewSelector(normalized, out crewIndex);
        }

        /// <summary>
        /// Accepts "Crew" in any case followed by a non-negative invariant-culture integer. For
        /// example, " crew2 " gives 2.
        /// </summary>
        private static bool TryResolveCrewSelector(string selector, out int crewIndex)
        {
            crewIndex = 0;
            if (string.IsNullOrEmpty(selector))
            {
                return false;
            }

            string normalized = selector.Trim();
            if (!normalized.StartsWith("Crew", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string suffix = normalized.Substring(4);
            if (string.IsNullOrEmpty(suffix))
            {
                return false;
            }

            // A negative number such as "Crew-3" parses but is rejected, although crewIndex is
            // left holding the parsed value.
            return int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out crewIndex) && crewIndex >= 0;
        }

        /// <summary>
        /// Exact, case-sensitive match on the trimmed name. The first roster entry with that name
        /// wins.
        /// </summary>
        private static ProtoCrewMember FindKerbalByName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName) || HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null)
            {
                return null;
            }

            string targetName = rawName.Trim();
            return HighLogic.CurrentGame.CrewRoster.AllKerbals()
                .Where(pcm => pcm.name == targetName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Maps a configured name to the instructor's matching animation state. Empty or unknown
        /// names return null.
        /// </summary>
        private static CharacterAnimationState ResolveAnimation(KerbalInstructor instructor, string animation)
        {
            if (string.IsNullOrEmpty(animation))
            {
                return null;
            }

            switch (animation)
            {
                case "idle":
                    return instructor.anim_idle;
                case "idle_lookAround":
                    return instructor.anim_idle_lookAround;
                case "idle_sigh":
                    return instructor.anim_idle_sigh;
                case "idle_wonder":
                    return instructor.anim_idle_wonder;
                case "true_thumbUp":
                    return instructor.anim_true_thumbUp;
                case "true_thumbsUp":
                    return instructor.anim_true_thumbsUp;
                case "true_nodA":
                    return instructor.anim_true_nodA;
                case "true_nodB":
                    return instructor.anim_true_nodB;
                case "true_smileA":
                    return instructor.anim_true_smileA;
                case "true_smileB":
                    return instructor.anim_true_smileB;
                case "false_disappointed":
                    return instructor.anim_false_disappointed;
                case "false_disagreeA":
                    return instructor.anim_false_disagreeA;
                case "false_disagreeB":
                    return instructor.anim_false_disagreeB;
                case "false_disagreeC":
                    return instructor.anim_false_disagreeC;
                case "false_sadA":
                    return instructor.anim_false_sadA;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The warning is logged only the first time for each portrait. The switch to the noise
        /// texture happens on every call.
        /// </summary>
        private void UseFallbackTexture(string message, params object[] args)
        {
            if (!warningLogged)
            {
                Debug.LogWarning(string.Format("[ChatterBox] " + message, args));
                warningLogged = true;
            }

            staticRendering = true;
            signalLost = true;
            // Disposes only when live resources exist, which is never the case on the image and
            // config paths.
            if (instructor != null || renderTexture != null || lightObject != null)
            {
                Dispose();
            }

            // The noise goes into staticTexture and kerbalTexture is cleared, so Texture returns
            // the noise.
            staticTexture = GetFallbackTexture();
            kerbalTexture = null;
        }

        /// <summary>
        /// One 64×64 texture is shared by every portrait, created on first request and filled
        /// immediately.
        /// </summary>
        private static Texture2D GetFallbackTexture()
        {
            if (fallbackTexture == null)
            {
                fallbackTexture = new Texture2D(64, 64, TextureFormat.ARGB32, false);
                fallbackTexture.wrapMode = TextureWrapMode.Clamp;
                fallbackTexture.filterMode = FilterMode.Point;
                UpdateFallbackTexture(true);
            }

            return fallbackTexture;
        }

        /// <summary>
        /// Redraws the shared noise from unscaled time, at most once every 0.08 s unless forced.
        /// </summary>
        private static void UpdateFallbackTexture(bool force = false)
        {
            if (fallbackTexture == null)
            {
                return;
            }

            if (!force && Time.unscaledTime < nextFallbackTextureUpdate)
            {
                return;
            }

            nextFallbackTextureUpdate = Time.unscaledTime + 0.08f;

            int width = fallbackTexture.width;
            int height = fallbackTexture.height;
            var pixels = new Color[width * height];
            // Scaling time by 37 moves the noise quickly, so consecutive refreshes look unrelated.
            float time = Time.unscaledTime * 37f;

            for (int y = 0; y < height; y++)
            {
                // Each row gets a base brightness between 0.16 and 0.26, which produces horizontal
                // bands.
                float bandSignal = 0.16f + 0.10f * Mathf.PerlinNoise((y * 0.17f) + time, 0.41f);

                for (int x = 0; x < width; x++)
                {
                    float noise = Mathf.PerlinNoise((x * 0.23f) + time, (y * 0.21f) + (time * 0.53f));
                    // The brightness stays in the clamped 0–1 range. With noise near 1 it reaches
                    // about 0.6, so the result stays a dim grey.
                    float intensity = Mathf.Clamp01(bandSignal + (noise * 0.34f));
                    pixels[y * width + x] = new Color(intensity, intensity, intensity, 1f);
                }
            }

            fallbackTexture.SetPixels(pixels);
            // No mipmaps are built and the texture stays CPU-readable, so the next refresh can
            // overwrite its pixels.
            fallbackTexture.Apply(false, false);
        }
    }
}
