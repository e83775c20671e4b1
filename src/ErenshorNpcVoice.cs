/*
 * Replaces the game's hail sound with voice clips loaded from MP3 folders beside the plugin,
 * picked per NPC. On startup the plugin reads a file of name-to-gender overrides and applies its
 * Harmony patches. It then runs two coroutines: one loads each gendered voice folder into a
 * profile, and the other swaps the game's hail and reply sounds for a short silent clip while
 * keeping the hail clip for fallback. Three patches feed PlayNpcVoice: one after GenericHail, one
 * after ParseText when a keyword matches, and one around TypeText.Update for hailed SimPlayers.
 * PlayNpcVoice works out gender and role, picks a profile by hashing the NPC name, and plays a
 * clip through a spatial source on the NPC. When no profiles are loaded or the gender is unknown,
 * the kept hail clip plays instead.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace ErenshorNpcVoice
{
    [BepInPlugin(PluginIdentity.Guid, "Erenshor NPC Voice", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The game's hail clip, captured just before it is replaced with silence. It stays null
        /// until SilenceOriginalHailSound finishes, and until then the fallback plays nothing.
        /// </summary>
        private static AudioClip OriginalHailSound;
        /// <summary>
        /// Null until Awake binds it; DetailedLoggingEnabled treats null as off.
        /// </summary>
        private static ConfigEntry<bool> DetailedLogging;
        /// <summary>
        /// Filled one profile at a time by LoadVoiceProfiles, in sorted folder order.
        /// ChooseVoiceProfile indexes filtered subsets of this list by hash, so adding or renaming
        /// a folder can move NPCs to different voices.
        /// </summary>
        private static readonly List<VoiceProfile> VoiceProfiles = new List<VoiceProfile>();
        /// <summary>
        /// Keyed by NPC name, case-insensitive. A later line in the file overwrites an earlier one
        /// for the same name.
        /// </summary>
        private static readonly Dictionary<string, VoiceGender> GenderOverrides = new Dictionary<string, VoiceGender>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Exact renderer or mesh names, trimmed and compared case-insensitively, that fix the
        /// voice gender. GetNpcGender checks this table before the _male/_female substring scan, so
        /// a hit here wins even when other meshes suggest the other gender.
        /// </summary>
        private static readonly Dictionary<string, VoiceGender> MeshGenderOverrides =
            new Dictionary<string, VoiceGender>(StringComparer.OrdinalIgnoreCase)
            {
                { "Character_Peasant", VoiceGender.Male },
                { "SM_Chr_Rider_01", VoiceGender.Female },
                { "SM_Chr_Nun_01", VoiceGender.Female },
                { "Character_Warrior", VoiceGender.Male },
                { "Character_Knight", VoiceGender.Male },
                { "SM_Chr_Monk_01", VoiceGender.Male },
                { "SM_Chr_Merchant_01", VoiceGender.Male },
                { "SM_Chr_FortuneTeller_01", VoiceGender.Female },
                { "SM_Chr_Bartender_01", VoiceGender.Male },
                { "Character_Shopkeeper", VoiceGender.Male },
                { "Character_Ghost_01", VoiceGender.Male }
            };
        /// <summary>
        /// Mesh names that turn on reverb and echo and lower the pitch. The same name also sits in
        /// the gender table as Male, so these models get a male voice.
        /// </summary>
        private static readonly HashSet<string> GhostMeshOverrides =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Character_Ghost_01"
            };
        /// <summary>
        /// Last clip index played per NPC name, used to avoid an immediate repeat. NPCs that share
        /// a name share this entry.
        /// </summary>
        private static readonly Dictionary<string, int> LastClipByNpc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This set and the two below keep each diagnostic message to one per NPC name, because
        /// HashSet.Add returns false for a name already seen.
        /// </summary>
        private static readonly HashSet<string> UnknownGenderLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AppearanceResearchLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ProfileChoiceLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One loaded voice folder. Name is the folder name, which role matching searches for style
        /// words. Gender comes from the folder name, and Clips holds the files in sorted name
        /// order.
        /// </summary>
        private class VoiceProfile
        {
            public string Name;
            public VoiceGender Gender;
            public readonly List<AudioClip> Clips = new List<AudioClip>();
        }

        /// <summary>
        /// Unknown means no voice profile is used, and the kept hail clip plays instead.
        /// </summary>
        private enum VoiceGender
        {
            Unknown,
            Male,
            Female
        }

        /// <summary>
        /// Narrows the choice within a gender by words in the folder names. General accepts every
        /// profile.
        /// </summary>
        private enum VoiceRole
        {
            General,
            Caster,
            Martial
        }

        /// <summary>
        /// Sits in the BepInEx plugins folder and holds the Voices folder and the override file.
        /// </summary>
        private static string PluginFolder
        {
            get { return Path.Combine(BepInEx.Paths.PluginPath, "ErenshorNpcVoice"); }
        }

        private static string VoiceFolder
        {
            get { return Path.Combine(PluginFolder, "Voices"); }
        }

        private static string OverrideFile
        {
            get { return Path.Combine(PluginFolder, "NpcVoiceOverrides.txt"); }
        }

        /// <summary>
        /// Patches are applied before the profiles finish loading, so hails that arrive during
        /// loading fall back to the kept hail clip, or to silence if it is not captured yet.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo("Erenshor NPC Voice loaded.");
            // Off by default. While it is off, LogDebug writes nothing and the per-NPC diagnostics
            // are skipped.
            DetailedLogging = Config.Bind(
                "Logging",
                "EnableDetailedLogging",
                false,
                "Log per-NPC mesh details, voice choices, and interaction diagnostics.");

            LoadGenderOverrides();

            Harmony harmony = new Harmony(PluginIdentity.Guid);
            harmony.PatchAll();
            // Both coroutines run on this component over later frames, so Awake returns without
            // waiting for files to load.
            StartCoroutine(LoadVoiceProfiles());
            StartCoroutine(SilenceOriginalHailSound());
        }

        /// <summary>
        /// On first run this writes a template made only of comment lines, so it yields no
        /// overrides. Example line "Town Guard = female" gives key "Town Guard" and Female.
        /// </summary>
        private void LoadGenderOverrides()
        {
            Directory.CreateDirectory(PluginFolder);
            if (!File.Exists(OverrideFile))
            {
                File.WriteAllText(OverrideFile,
                    "# Add one NPC per line, using this format:\r\n" +
                    "# NPC Name=Female\r\n" +
                    "# NPC Name=Male\r\n");
            }

            foreach (string rawLine in File.ReadAllLines(OverrideFile))
            {
                string line = rawLine.Trim();
                // Blank lines and lines starting with # are skipped.
                if (line.Length == 0 || line.StartsWith("#")) continue;

                int separator = line.IndexOf('=');
                // A separator at index 0, as in "=Female", has no name and is ignored. A line
                // without '=' is ignored too.
                if (separator < 1) continue;

                string npcName = line.Substring(0, separator).Trim();
                string genderText = line.Substring(separator + 1).Trim();
                // Values other than Female or Male, in any case, are ignored without a warning.
                if (genderText.Equals("Female", StringComparison.OrdinalIgnoreCase))
                {
                    GenderOverrides[npcName] = VoiceGender.Female;
                }
                else if (genderText.Equals("Male", StringComparison.OrdinalIgnoreCase))
                {
                    GenderOverrides[npcName] = VoiceGender.Male;
                }
            }
        }

        private IEnumerator SilenceOriginalHailSound()
        {
            // Waits one frame at a time until the game's Misc data and its hail clip exist.
            while (GameData.Misc == null || GameData.Misc.HailSound == null)
            {
                yield return null;
            }

            // 44100 / 10 = 4410 samples of mono at 44100 Hz, which is 0.1 second.
            int silenceSampleCount = 44100 / 10;
            AudioClip silence = AudioClip.Create("SilentHailSound", silenceSampleCount, 1, 44100, false);
            // A new float array is all zeros, so SetData fills the clip with silence.
            float[] data = new float[silenceSampleCount];
            silence.SetData(data, 0);

            // The hail clip is captured before it is overwritten. The original ReplySound is
            // replaced but not kept.
            OriginalHailSound = GameData.Misc.HailSound;
            GameData.Misc.HailSound = silence;
            GameData.Misc.ReplySound = silence;
            Logger.LogInfo("Disabled the game's built-in Hail sound.");
        }

        private IEnumerator LoadVoiceProfiles()
        {
            if (!Directory.Exists(VoiceFolder))
            {
                Logger.LogError("Voices folder not found: " + VoiceFolder);
                yield break;
            }

            // Folders are sorted so profile order, and so hash-based voice choice, stays the same
            // between runs.
            string[] profileFolders = Directory.GetDirectories(VoiceFolder);
            Array.Sort(profileFolders, StringComparer.OrdinalIgnoreCase);

            foreach (string profileFolder in profileFolders)
            {
                string profileName = Path.GetFileName(profileFolder);
                // Folder names without "male" or "female" are skipped, because every profile must
                // have a gender.
                VoiceGender gender = GetFolderGender(profileName);
                if (gender == VoiceGender.Unknown)
                {
                    Logger.LogWarning("Skipping voice folder because its name must include 'male' or 'female': " + profileName);
                    continue;
                }

                // Only .mp3 files directly inside the folder are loaded; subfolders are not
                // searched.
                string[] files = Directory.GetFiles(profileFolder, "*.mp3");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                VoiceProfile profile = new VoiceProfile
                {
                    Name = profileName,
                    Gender = gender
                };

                foreach (string file in files)
                {
                    string uri = new Uri(file).AbsoluteUri;
                    using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
                    {
                        // Waits for the request to finish, so files load one after another across
                        // frames.
                        yield return request.SendWebRequest();

                        if (request.result != UnityWebRequest.Result.Success)
                        {
                            Logger.LogWarning("Could not load " + file + ": " + request.error);
                            // The continue still leaves the using block, so the failed request is
                            // disposed.
                            continue;
                        }

                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        if (clip != null)
                        {
                            clip.name = Path.GetFileNameWithoutExtension(file);
                            profile.Clips.Add(clip);
                        }
                    }
                }

                // A folder with no loadable clips is dropped, so every stored profile has at least
                // one clip.
                if (profile.Clips.Count > 0)
                {
                    VoiceProfiles.Add(profile);
                    LogDebug("Loaded voice profile " + profile.Name + " with " + profile.Clips.Count + " clips.");
                }
                else
                {
                    Logger.LogWarning("No MP3 clips found in voice folder: " + profileFolder);
                }
            }

            Logger.LogInfo("Loaded " + VoiceProfiles.Count + " NPC voice profiles.");
        }

        internal static bool DetailedLoggingEnabled
        {
            get { return DetailedLogging != null && DetailedLogging.Value; }
        }

        /// <summary>
        /// Writes through Unity's Debug.Log with a plugin prefix, and only when detailed logging is
        /// on.
        /// </summary>
        internal static void LogDebug(string message)
        {
            if (!DetailedLoggingEnabled) return;
            Debug.Log("[Erenshor NPC Voice] " + message);
        }

        /// <summary>
        /// "female" is checked first because it contains "male". Examples: "Warm_Female_01" gives
        /// Female, "MaleGruff" gives Male, "Narrator" gives Unknown.
        /// </summary>
        private static VoiceGender GetFolderGender(string folderName)
        {
            string lowerName = folderName.ToLowerInvariant();
            if (lowerName.Contains("female")) return VoiceGender.Female;
            if (lowerName.Contains("male")) return VoiceGender.Male;
            return VoiceGender.Unknown;
        }

        /// <summary>
        /// The common entry point for all three patches. It returns at once for a null NPC, and
        /// plays the kept hail clip when no profiles are loaded yet.
        /// </summary>
        internal static void PlayNpcVoice(NPC npc)
        {
            if (npc == null)
            {
                return;
            }

            if (VoiceProfiles.Count == 0)
            {
                PlayOriginalHailSound();
                return;
            }

            List<string> appearanceNames = GetAppearanceNames(npc);
            VoiceGender gender = GetNpcGender(npc, appearanceNames);
            VoiceRole role = GetNpcRole(npc, appearanceNames);

            // Writes the appearance diagnostic once per NPC name, and only when detailed logging
            // is on.
            if (DetailedLoggingEnabled && AppearanceResearchLogged.Add(npc.NPCName))
            {
                LogAppearanceResearch(npc, gender, role, appearanceNames);
            }

            if (gender == VoiceGender.Unknown)
            {
                LogUnknownGender(npc, appearanceNames);
                PlayOriginalHailSound();
                return;
            }

            VoiceProfile profile = ChooseVoiceProfile(npc, gender, role);
            // Profiles chosen here always hold clips, since empty ones are dropped during loading.
            if (profile == null || profile.Clips.Count == 0)
            {
                return;
            }

            if (DetailedLoggingEnabled && ProfileChoiceLogged.Add(npc.NPCName))
            {
                LogDebug("Selected profile '" + profile.Name + "' for " + npc.NPCName + " (voice presentation=" + gender + ", role=" + role + ")");
            }

            AudioClip clip = GetRandomClipForNpc(npc, profile);
            if (clip == null)
            {
                return;
            }

            // The voice component is added to the NPC the first time it speaks and reused after
            // that. Its Awake builds the AudioSource and filters.
            NpcVoiceAudioSource voiceSource = npc.GetComponent<NpcVoiceAudioSource>();
            if (voiceSource == null)
            {
                voiceSource = npc.gameObject.AddComponent<NpcVoiceAudioSource>();
            }

            // Both filters are set on every call, so a reused source matches the model the NPC has
            // now.
            bool ghostVoice = IsGhostModel(appearanceNames);
            if (voiceSource.Reverb != null)
            {
                voiceSource.Reverb.enabled = ghostVoice;
            }
            if (voiceSource.Echo != null)
            {
                voiceSource.Echo.enabled = ghostVoice;
            }
            if (voiceSource.Source != null)
            {
                voiceSource.Source.pitch = ghostVoice ? 0.92f : 1f;
                // PlayOneShot lets clips overlap. Volume is SFX times master times 0.15; for
                // example, 1 × 0.8 × 0.15 = 0.12.
                voiceSource.Source.PlayOneShot(clip, GameData.SFXVol * GameData.MasterVol * 0.15f);
            }
        }

        /// <summary>
        /// Filters by gender, falling back to every profile if none match. It then filters by role
        /// style, falling back to the whole gender pool if no folder name fits the role.
        /// </summary>
        private static VoiceProfile ChooseVoiceProfile(NPC npc, VoiceGender gender, VoiceRole role)
        {
            List<VoiceProfile> matchingProfiles = new List<VoiceProfile>();
            foreach (VoiceProfile profile in VoiceProfiles)
            {
                if (gender == VoiceGender.Unknown || profile.Gender == gender)
                {
                    matchingProfiles.Add(profile);
                }
            }

            if (matchingProfiles.Count == 0)
            {
                matchingProfiles.AddRange(VoiceProfiles);
            }

            List<VoiceProfile> roleProfiles = new List<VoiceProfile>();
            foreach (VoiceProfile profile in matchingProfiles)
            {
                if (MatchesRoleStyle(profile.Name, role))
                {
                    roleProfiles.Add(profile);
                }
            }

            List<VoiceProfile> chosenPool = roleProfiles.Count > 0 ? roleProfiles : matchingProfiles;

            // The hash uses the name, gender and role, so an NPC keeps the same profile while the
            // pool is unchanged. For example, a hash of 1000 in a pool of 3 gives index 1. The
            // pool is non-empty because PlayNpcVoice returns early when there are no profiles.
            int index = StableHash(npc.NPCName + "|" + gender + "|" + role) % chosenPool.Count;
            return chosenPool[index];
        }

        /// <summary>
        /// Matches case-insensitive substrings of the folder name. The last line returns true for
        /// any role other than Martial, and for Martial it requires one of its words.
        /// </summary>
        private static bool MatchesRoleStyle(string profileName, VoiceRole role)
        {
            string name = profileName.ToLowerInvariant();
            if (role == VoiceRole.General)
            {
                return true;
            }

            if (role == VoiceRole.Caster)
            {
                return ContainsAny(name, "clear", "gentle", "soft", "smooth", "informative", "knowledgeable", "even", "warm", "mature", "breathy");
            }

            return role != VoiceRole.Martial || ContainsAny(name, "firm", "gravelly", "forward", "lively", "excitable", "upbeat", "bright", "casual");
        }

        /// <summary>
        /// The order is a name override from the file, then the first appearance name found in the
        /// mesh table, then the substring scan.
        /// </summary>
        private static VoiceGender GetNpcGender(NPC npc, List<string> appearanceNames)
        {
            VoiceGender overrideGender;
            if (GenderOverrides.TryGetValue(npc.NPCName, out overrideGender))
            {
                return overrideGender;
            }

            foreach (string appearanceName in appearanceNames)
            {
                VoiceGender meshOverride;
                if (MeshGenderOverrides.TryGetValue(appearanceName.Trim(), out meshOverride))
                {
                    return meshOverride;
                }
            }

            bool sawMale = false;
            bool sawFemale = false;

            foreach (string appearanceName in appearanceNames)
            {
                string lower = appearanceName.ToLowerInvariant();
                // "_female" is tested first because it contains "_male".
                if (lower.Contains("_female"))
                {
                    sawFemale = true;
                }
                else if (lower.Contains("_male"))
                {
                    sawMale = true;
                }
            }

            // Mixed signals give Unknown. For example, "Body_Female" together with "Hair_Male"
            // yields Unknown.
            if (sawFemale && !sawMale) return VoiceGender.Female;
            if (sawMale && !sawFemale) return VoiceGender.Male;

            return VoiceGender.Unknown;
        }

        private static bool IsGhostModel(List<string> appearanceNames)
        {
            foreach (string appearanceName in appearanceNames)
            {
                if (GhostMeshOverrides.Contains(appearanceName.Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The character class is checked first. A class that fits neither list falls through to a
        /// keyword search.
        /// </summary>
        private static VoiceRole GetNpcRole(NPC npc, List<string> appearanceNames)
        {
            Stats stats = npc.GetComponent<Stats>();
            if (stats != null && stats.CharacterClass != null)
            {
                string charClass = stats.CharacterClass.ClassName.ToLowerInvariant();
                if (ContainsAny(charClass, "arcanist", "druid", "stormcaller"))
                {
                    return VoiceRole.Caster;
                }

                if (ContainsAny(charClass, "duelist", "paladin", "reaver"))
                {
                    return VoiceRole.Martial;
                }
            }

            // The NPC name and all appearance names are joined with spaces, and the keywords are
            // searched in that one string.
            string haystack = npc.NPCName.ToLowerInvariant();
            foreach (string appearanceName in appearanceNames)
            {
                haystack = haystack + " " + appearanceName.ToLowerInvariant();
            }

            // Caster words are tested first, so text that holds both "priest" and "knight" gives
            // Caster.
            if (ContainsAny(haystack, "mage", "wizard", "sorcer", "arcanist", "druid", "stormcaller", "priest", "nun", "fortune teller", "cleric"))
            {
                return VoiceRole.Caster;
            }

            if (ContainsAny(haystack, "warrior", "soldier", "guard", "knight", "duelist", "paladin", "reaver", "fighter", "sergeant", "headsman", "monk"))
            {
                return VoiceRole.Martial;
            }

            return VoiceRole.General;
        }

        /// <summary>
        /// Names come first from the sourceMeshes field of any combined-mesh manager, inactive ones
        /// included. Enabled, active renderers in children come after. GetNpcGender takes the first
        /// hit in the mesh table, so this order decides ties.
        /// </summary>
        private static List<string> GetAppearanceNames(NPC npc)
        {
            List<string> names = new List<string>();

            foreach (Component component in npc.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                // The manager is matched by full type name, and its field is read through
                // reflection with AccessTools.
                if (component.GetType().FullName != "MTAssets.SkinnedMeshCombiner.CombinedMeshesManager") continue;

                FieldInfo sourceMeshesField = AccessTools.Field(
                    component.GetType(),
                    "sourceMeshes");
                if (sourceMeshesField == null) continue;

                SkinnedMeshRenderer[] sourceMeshes = sourceMeshesField.GetValue(component) as SkinnedMeshRenderer[];
                if (sourceMeshes == null) continue;

                foreach (SkinnedMeshRenderer mesh in sourceMeshes)
                {
                    if (mesh == null) continue;
                    AddName(names, mesh.name);
                    if (mesh.sharedMesh != null)
                    {
                        AddName(names, mesh.sharedMesh.name);
                    }
                }
            }

            foreach (SkinnedMeshRenderer mesh in npc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers that are enabled and active in the hierarchy count here, unlike
                // the combined sources above.
                if (mesh == null || !mesh.enabled || !mesh.gameObject.activeInHierarchy) continue;
                AddName(names, mesh.name);
                if (mesh.sharedMesh != null)
                {
                    AddName(names, mesh.sharedMesh.name);
                }
            }

            return names;
        }

        /// <summary>
        /// Skips null or empty names and drops exact duplicates; List.Contains compares
        /// case-sensitively.
        /// </summary>
        private static void AddName(List<string> names, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (!names.Contains(name))
            {
                names.Add(name);
            }
        }

        private static void LogUnknownGender(NPC npc, List<string> appearanceNames)
        {
            // Logs once per NPC name, only with detailed logging on, and points to the override
            // file.
            if (!DetailedLoggingEnabled || !UnknownGenderLogged.Add(npc.NPCName)) return;
            string meshNames = appearanceNames.Count > 0 ? string.Join(", ", appearanceNames.ToArray()) : "(no mesh names found)";
            LogDebug("Could not determine voice presentation for NPC '" + npc.NPCName + "'. Add an override in " + OverrideFile + ". Model details: " + meshNames);
        }

        private static void LogAppearanceResearch(NPC npc, VoiceGender gender, VoiceRole role, List<string> appearanceNames)
        {
            // The class shows as "(none)" when the NPC has no Stats or no class.
            Stats stats = npc.GetComponent<Stats>();
            string className = "(none)";
            if (stats != null && stats.CharacterClass != null)
            {
                className = stats.CharacterClass.ClassName;
            }

            string meshNames = appearanceNames.Count > 0 ? string.Join(", ", appearanceNames.ToArray()) : "(no mesh names found)";
            LogDebug("Appearance research: NPC='" + npc.NPCName + "', Gender=" + gender + ", Class=" + className + ", Role=" + role + ", Meshes=[" + meshNames + "]");
        }

        /// <summary>
        /// Picks a random clip index and avoids repeating the last index stored for this NPC name.
        /// </summary>
        private static AudioClip GetRandomClipForNpc(NPC npc, VoiceProfile profile)
        {
            int clipCount = profile.Clips.Count;
            if (clipCount == 0) return null;

            string npcName = npc.NPCName;
            // The integer Random.Range excludes its upper bound, so the index is from 0 to
            // clipCount − 1.
            int clipIndex = UnityEngine.Random.Range(0, clipCount);

            int previousClip;
            if (clipCount > 1 && LastClipByNpc.TryGetValue(npcName, out previousClip) && clipIndex == previousClip)
            {
                // Adding 1 to clipCount − 1 and wrapping always gives a different index. For
                // example, with 4 clips, previous 2, roll 2 and offset 3: (2 + 3) % 4 = 1.
                clipIndex = (clipIndex + UnityEngine.Random.Range(1, clipCount)) % clipCount;
            }

            LastClipByNpc[npcName] = clipIndex;
            return profile.Clips[clipIndex];
        }

        /// <summary>
        /// Uses ordinal, case-sensitive Contains, so callers lowercase the text first.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            foreach (string value in values)
            {
                if (text.Contains(value)) return true;
            }

            return false;
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 characters. The result depends only on the text, so it is
        /// the same in every session.
        /// </summary>
        private static int StableHash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text)
                {
                    hash ^= c;
                    hash *= 16777619;
                }

                // Masking the sign bit keeps the result non-negative, so the modulo in
                // ChooseVoiceProfile gives a valid index.
                return (int)(hash & 0x7fffffff);
            }
        }

        /// <summary>
        /// Plays the kept hail clip through the player's audio source at half its volume, scaled by
        /// SFX and master volume. It does nothing until the clip is captured.
        /// </summary>
        private static void PlayOriginalHailSound()
        {
            if (OriginalHailSound == null || GameData.PlayerAud == null)
            {
                return;
            }

            GameData.PlayerAud.PlayOneShot(
                OriginalHailSound,
                GameData.PlayerAud.volume * 0.5f * GameData.SFXVol * GameData.MasterVol);
        }
    }

    /// <summary>
    /// Runs after the game's GenericHail and voices the NPC that owns the dialog manager.
    /// </summary>
    [HarmonyPatch(typeof(NPCDialogManager), "GenericHail")]
    internal static class GenericHailPatch
    {
        private static void Postfix(NPCDialogManager __instance)
        {
            Plugin.LogDebug("GenericHail patch fired on " + (__instance != null ? __instance.gameObject.name : "(null manager)"));
            if (__instance == null)
            {
                return;
            }

            // Looks for the NPC on the manager's object, then its parents, then its children,
            // including inactive ones.
            NPC npc = __instance.GetComponent<NPC>();
            if (npc == null)
            {
                npc = __instance.GetComponentInParent<NPC>();
            }
            if (npc == null)
            {
                npc = __instance.GetComponentInChildren<NPC>(true);
            }
            if (npc == null)
            {
                Debug.LogWarning("[Erenshor NPC Voice] GenericHail ran, but no NPC component was found on or near " + __instance.gameObject.name);
                return;
            }

            Plugin.LogDebug("Found NPC=" + npc.NPCName + ", SimPlayer=" + npc.SimPlayer);
            Plugin.PlayNpcVoice(npc);
        }
    }

    /// <summary>
    /// Per-NPC voice output, added by PlayNpcVoice. Its filters start off and are switched on only
    /// for ghost models.
    /// </summary>
    public class NpcVoiceAudioSource : MonoBehaviour
    {
        public AudioSource Source { get; private set; }
        public AudioReverbFilter Reverb { get; private set; }
        public AudioEchoFilter Echo { get; private set; }

        private void Awake()
        {
            // Keep the voice attached to the speaking NPC so spatial audio can
            // move with the character.
            Source = gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            // Fully 3D sound with linear rolloff: full volume within 3 units, fading to silence at
            // 25.
            Source.spatialBlend = 1f;
            Source.volume = 1f;
            Source.minDistance = 3f;
            Source.maxDistance = 25f;
            Source.rolloffMode = AudioRolloffMode.Linear;

            // Prepared for ghost models. A specific reverb/echo preset can be
            // enabled later without building a new audio component.
            Reverb = gameObject.AddComponent<AudioReverbFilter>();
            Reverb.reverbPreset = AudioReverbPreset.Cave;
            Reverb.enabled = false;

            Echo = gameObject.AddComponent<AudioEchoFilter>();
            // A 140 ms echo with a low wet mix, which leaves the dry voice mostly unchanged.
            Echo.delay = 140f;
            Echo.decayRatio = 0.12f;
            Echo.dryMix = 1f;
            Echo.wetMix = 0.08f;
            Echo.enabled = false;
        }
    }

    /// <summary>
    /// Covers SimPlayer targets, which GenericHail does not voice here.
    /// </summary>
    [HarmonyPatch(typeof(TypeText), "Update")]
    internal static class SimPlayerHailPatch
    {
        /// <summary>
        /// Reads hail input before TypeText.Update runs, and hands the result to Postfix through
        /// Harmony's __state.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = IsHailInput();
        }

        private static void Postfix(bool __state)
        {
            if (!__state || GameData.PlayerControl == null || GameData.PlayerControl.CurrentTarget == null)
            {
                return;
            }

            Character target = GameData.PlayerControl.CurrentTarget;
            // Normal NPC dialogue already plays a voice through GenericHail. Only handle
            // the SimPlayer side here so NPC hails do not play sound twice.
            if (target.GetComponent<NPCDialogManager>() != null)
            {
                return;
            }

            // Only targets closer than 5 units are voiced.
            if (Vector3.Distance(GameData.PlayerControl.transform.position, target.transform.position) >= 5f)
            {
                return;
            }

            // Targets without a SimPlayer component are ignored.
            if (target.GetComponent<SimPlayer>() == null)
            {
                return;
            }

            NPC npc = target.GetComponent<NPC>();
            if (npc != null)
            {
                Plugin.LogDebug("Playing voice for hailed SimPlayer: " + npc.NPCName);
                Plugin.PlayNpcVoice(npc);
                return;
            }

            Debug.LogWarning("[Erenshor NPC Voice] SimPlayer hail target has no NPC component: " + target.name);
        }

        /// <summary>
        /// Returns false while the player is typing. The keyboard greeting key counts as a hail,
        /// and so does gamepad button 1 when nothing is highlighted and button 4 is not held.
        /// Either one needs the right trigger axis below 0.1.
        /// </summary>
        private static bool IsHailInput()
        {
            if (GameData.PlayerTyping || GameData.PlayerControl == null)
            {
                return false;
            }

            bool keyboardHail = Input.GetKeyDown(InputManager.Greeting);
            bool gamepadHail = GameData.PlayerControl.usingGamepad &&
                Input.GetKeyDown(KeyCode.JoystickButton1) &&
                GameData.HighlightedItem == null &&
                !Input.GetKey(KeyCode.JoystickButton4);

            return (keyboardHail || gamepadHail) && Input.GetAxis("RTrigger") < 0.1f;
        }
    }

    /// <summary>
    /// Runs after ParseText and voices the NPC when the typed text holds one of its active dialog
    /// keywords.
    /// </summary>
    [HarmonyPatch(typeof(NPCDialogManager), "ParseText")]
    internal static class KeywordResponsePatch
    {
        /// <summary>
        /// __0 is the first argument of ParseText, the incoming text.
        /// </summary>
        private static void Postfix(NPCDialogManager __instance, string __0)
        {
            if (__instance == null || string.IsNullOrEmpty(__0))
            {
                return;
            }

            NPC npc = __instance.GetComponent<NPC>();
            // NPCs with an aggro target stay silent.
            if (npc == null || npc.CurrentAggroTarget != null)
            {
                return;
            }

            NPCDialog[] dialogs = __instance.MyDialogOptions;
            if (dialogs == null) return;

            string incoming = __0.ToLowerInvariant();
            foreach (NPCDialog dialog in dialogs)
            {
                if (dialog == null || dialog.KeywordToActivate == null) continue;
                // Dialogs that require an uncompleted quest are skipped.
                if (dialog.RequireQuestComplete != null && !GameData.CompletedQuests.Contains(dialog.RequireQuestComplete.DBName)) continue;

                foreach (string keyword in dialog.KeywordToActivate)
                {
                    if (string.IsNullOrEmpty(keyword)) continue;
                    // The match is a case-insensitive substring test. For example, "tell me about
                    // the ruins" matches keyword "Ruins". The first match plays one voice and
                    // stops the search.
                    if (incoming.Contains(keyword.ToLowerInvariant()))
                    {
                        Plugin.LogDebug("Keyword response for " + npc.NPCName + ": " + keyword);
                        Plugin.PlayNpcVoice(npc);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One id shared by the plugin attribute and the Harmony instance.
    /// </summary>
    internal static class PluginIdentity
    {
        internal const string Guid = "com.github.Zennomex.erenshornpcvoice";
    }
}
