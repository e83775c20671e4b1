/*
 * Checks the voice plug-in end to end through the host. The Sessions fixture runs two host
 * sessions once for the whole class, and every test reads their captured output. Main plays a long
 * scripted session against several voice folders and an override file, and Detailed turns on
 * detailed logging with a single voice folder. Tests read the raw output or, through Sounds, the
 * sound lines that each run of a command produced, one array per run in the order the command was
 * given.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Two runs of the host: a player's usual session, and one with detailed logging turned on.</summary>
public class Sessions
{
    public readonly GameRun Main = new GameRun();
    public readonly GameRun Detailed = new GameRun();

    public Sessions()
    {
        // Folder names carry the gender and role words. Of these four folders and Male Broken,
        // only the first three become profiles, which is why J2 expects 3: Narrator names no
        // gender, and Male Broken has no clip that decodes.
        Main.AddVoices("Female Bright", "bright1", "bright2");
        Main.AddVoices("Female Clear", "clear1", "clear2");
        Main.AddVoices("Male Gravelly", "gravel1");
        Main.AddVoices("Narrator", "narrator1");
        // This text fails to decode as MP3 in the stub's SendWebRequest, which gives the Could not
        // load warning. Since it is the folder's only file, the folder then has no clips at all,
        // which gives the second warning.
        Main.Write(Path.Combine(Main.PluginFolder, "Voices", "Male Broken", "broken.mp3"), "not an mp3");
        // Rob is listed twice with different case, and J5 expects a male voice, so the later line
        // wins and names match regardless of case. The comment line, the line with no '=', the
        // line with no name and the unknown gender Robot must all be ignored. That leaves Pat,
        // whose female body and male head conflict, unvoiced.
        Main.Write(Path.Combine(Main.PluginFolder, "NpcVoiceOverrides.txt"),
            "# Pat=Female\nRider Rob=Female\nrider rob=Male\nno separator here\n=Female\nPat=Robot\n");
        // Each string is one line of the host's standard input. Lena is hailed six times so that
        // successive clip choices can be compared. Quinn is spoken to both before and after quest
        // LostRing is completed.
        Main.Run(
            "npc Ava; meshes=Body_Female; class=Arcanist", "hail Ava",
            "npc Lena; meshes=Body_Female", "hail Lena", "hail Lena", "hail Lena", "hail Lena", "hail Lena", "hail Lena",
            "npc Ghost Gus; meshes=Character_Ghost_01", "hail Ghost Gus",
            "npc Rider Rob; meshes=SM_Chr_Rider_01", "hail Rider Rob",
            "npc Nun Nora; meshes=SM_Chr_Nun_01,Body_Male", "hail Nun Nora",
            "npc Pat; meshes=Body_Female,Head_Male", "hail Pat",
            "npc Guard Ida; meshes=Body_Female; class=Druid", "hail Guard Ida",
            "npc Soldier Sue; meshes=Body_Female", "hail Soldier Sue",
            "npc Warrior Mage Wen; meshes=Body_Female", "hail Warrior Mage Wen",
            "npc Mage Max; meshes=Body_Male", "hail Mage Max",
            "npc Hana; meshes=Body_Female; hidden=Head_Male", "hail Hana",
            "npc Cora; combined=Body_Female", "hail Cora",
            "npc Sim Sal; simplayer; meshes=Body_Female; at=4.9", "hail Sim Sal", "pad Sim Sal",
            "npc Far Fay; simplayer; meshes=Body_Female; at=5", "hail Far Fay",
            "npc Bram; meshes=Body_Male; keywords=bread,ale", "say Bram; Some BREAD and ale",
            "npc Quinn; meshes=Body_Female; keywords=ring; quest=LostRing", "say Quinn; the ring", "quest LostRing", "say Quinn; the ring",
            "npc Al; meshes=Body_Male; keywords=hello; aggro", "say Al; hello");

        Detailed.AddVoices("Female Soft", "soft1");
        // Detailed has no override file, so the plug-in writes its template there, which J1 reads
        // back.
        Detailed.Write(Detailed.ConfigFile, "[Logging]\nEnableDetailedLogging = true\n");
        Detailed.Run("npc Ava; meshes=Body_Female", "hail Ava", "hail Ava", "npc Pat; meshes=Body_Female,Body_Male", "hail Pat");
    }
}

public class PluginTests : IClassFixture<Sessions>
{
    /// <summary>
    /// This is the tail of every ordinary voice line: 0.060 is the source volume times volumeScale,
    /// the sound is fully spatial, and no filter is on. Only Ghost Gus differs, at pitch 0.92 with
    /// reverb and echo on.
    /// </summary>
    private const string Voice = " volume=0.060 pitch=1.00 spatial=1 reverb=off echo=off";
    private readonly GameRun main;
    private readonly GameRun detailed;

    public PluginTests(Sessions sessions)
    {
        main = sessions.Main;
        detailed = sessions.Detailed;
    }

    [Fact]
    public void J1_LoadLogsBindsTheConfigAndWritesTheOverrideTemplate()
    {
        // StartsWith requires the load message to come before any other output, since the
        // plug-in's Awake runs as soon as the host adds it.
        Assert.StartsWith("[Info: Erenshor NPC Voice] Erenshor NPC Voice loaded.\n", main.Output);
        Assert.Contains("EnableDetailedLogging = False", File.ReadAllText(main.ConfigFile));
        // The expected template uses CRLF line ends.
        Assert.Equal("# Add one NPC per line, using this format:\r\n# NPC Name=Female\r\n# NPC Name=Male\r\n",
            File.ReadAllText(Path.Combine(detailed.PluginFolder, "NpcVoiceOverrides.txt")));
    }

    [Fact]
    public void J2_VoiceFoldersBecomeProfiles()
    {
        Assert.Contains("[Info: Erenshor NPC Voice] Loaded 3 NPC voice profiles.", main.Output);
    }

    [Fact]
    public void J2_BadFilesAndFoldersAreWarnedAboutAndSkipped()
    {
        Assert.Contains("[Warning: Erenshor NPC Voice] Could not load " + Path.Combine(main.PluginFolder, "Voices", "Male Broken", "broken.mp3") + ": ", main.Output);
        Assert.Contains("[Warning: Erenshor NPC Voice] No MP3 clips found in voice folder: " + Path.Combine(main.PluginFolder, "Voices", "Male Broken"), main.Output);
        Assert.Contains("[Warning: Erenshor NPC Voice] Skipping voice folder because its name must include 'male' or 'female': Narrator", main.Output);
    }

    [Fact]
    public void J3_TheStockHailIsSilencedAndKeptAsTheFallback()
    {
        // The host echoes each command after '> ', so splitting on that marker gives one section
        // per command, each starting with the command text.
        string hail = main.Output.Split("\n> ").First(section => section.StartsWith("hail Ava\n"));
        // 0.400 equals the host's SFXVol 0.8 times MasterVol 0.5.
        Assert.Contains("[Sound] Player: clip=SilentHailSound (0.10 s) volume=0.400", hail);
        Assert.Equal(new[] { "Player: clip=HailSound volume=0.200 pitch=1.00 spatial=0 reverb=off echo=off" }, main.Sounds("hail Pat")[0]);
    }

    [Fact]
    public void J4_AHailedNpcSpeaksFromAProfileOfItsGenderAndRole()
    {
        Assert.Matches("^Ava: clip=clear[12]" + Voice + "$", Assert.Single(main.Sounds("hail Ava")[0]));
        Assert.Equal(new[] { "Ghost Gus: clip=gravel1 volume=0.060 pitch=0.92 spatial=1 reverb=on echo=on" }, main.Sounds("hail Ghost Gus")[0]);
    }

    [Fact]
    public void J4_AnNpcKeepsItsProfileAndNeverRepeatsAClipTwiceRunning()
    {
        string[] clips = main.Sounds("hail Lena").Select(sounds => Assert.Single(sounds)).ToArray();
        Assert.Equal(6, clips.Length);
        // Cutting off the Voice tail and one more character drops the clip's digit. For example,
        // 'Lena: clip=clear2' plus Voice becomes 'Lena: clip=clear', so a single distinct value
        // means all six hails came from one profile.
        Assert.Single(clips.Select(clip => clip.Substring(0, clip.Length - Voice.Length - 1)).Distinct());
        for (int i = 1; i < clips.Length; i++) Assert.NotEqual(clips[i - 1], clips[i]);
    }

    [Fact]
    public void J4_GenderComesFromTheMeshTableBeforeTokensAndFromShownOrCombinedMeshes()
    {
        // Nun Nora also has Body_Male yet must be voiced from a female pool. Hana's male head is
        // inactive and Cora's only body renderer is disabled, yet both must still speak.
        Assert.Matches("^Nun Nora: clip=clear[12]" + Voice + "$", Assert.Single(main.Sounds("hail Nun Nora")[0]));
        Assert.Matches("^Hana: clip=", Assert.Single(main.Sounds("hail Hana")[0]));
        Assert.Matches("^Cora: clip=", Assert.Single(main.Sounds("hail Cora")[0]));
    }

    [Fact]
    public void J4_RoleComesFromTheClassThenKeywordsAndFallsBackToTheGenderPool()
    {
        Assert.Matches("^Guard Ida: clip=clear", Assert.Single(main.Sounds("hail Guard Ida")[0]));
        Assert.Matches("^Soldier Sue: clip=bright", Assert.Single(main.Sounds("hail Soldier Sue")[0]));
        Assert.Matches("^Warrior Mage Wen: clip=clear", Assert.Single(main.Sounds("hail Warrior Mage Wen")[0]));
        Assert.Equal(new[] { "Mage Max: clip=gravel1" + Voice }, main.Sounds("hail Mage Max")[0]);
    }

    [Fact]
    public void J5_OverrideLinesDecideGenderAndBadLinesAreIgnored()
    {
        Assert.Equal(new[] { "Rider Rob: clip=gravel1" + Voice }, main.Sounds("hail Rider Rob")[0]);
        Assert.DoesNotContain(main.Sounds("hail Pat")[0], sound => sound.StartsWith("Pat:"));
    }

    [Fact]
    public void J6_ANearSimPlayerIsVoicedByKeyOrGamepad()
    {
        Assert.Matches("^Sim Sal: clip=", Assert.Single(main.Sounds("hail Sim Sal")[0]));
        Assert.Matches("^Sim Sal: clip=", Assert.Single(main.Sounds("pad Sim Sal")[0]));
    }

    [Fact]
    public void J7_AKeywordInThePlayersTextIsAnsweredOnce()
    {
        // Both bread and ale match, BREAD in a different case, yet only one sound plays.
        Assert.Equal(new[] { "Bram: clip=gravel1" + Voice }, main.Sounds("say Bram; Some BREAD and ale")[0]);
        // Index 1 is the second 'say Quinn', run after 'quest LostRing'. The first run, before the
        // quest is done, must be silent, as the test below checks.
        Assert.Matches("^Quinn: clip=", Assert.Single(main.Sounds("say Quinn; the ring")[1]));
    }

    [Fact]
    public void FarSimPlayersAngryNpcsAndUnfinishedQuestsStaySilent()
    {
        // The player never leaves the origin, so Sim Sal stands 4.9 away and Far Fay 5. Only Sim
        // Sal is voiced, so the reach ends below 5.
        Assert.Empty(main.Sounds("hail Far Fay")[0]);
        Assert.Empty(main.Sounds("say Al; hello")[0]);
        Assert.Empty(main.Sounds("say Quinn; the ring")[0]);
    }

    [Fact]
    public void J8_DetailedLoggingGivesPerNpcDiagnostics()
    {
        Assert.DoesNotContain("[Info: Unity] [Erenshor NPC Voice]", main.Output);
        Assert.Contains("[Erenshor NPC Voice] GenericHail patch fired on Ava", detailed.Output);
        // Ava is hailed twice in Detailed, yet this appearance line must appear only once.
        Assert.Single(detailed.Output.Split('\n'), line => line.Contains("Appearance research: NPC='Ava', Gender=Female"));
        Assert.Contains("[Erenshor NPC Voice] Selected profile 'Female Soft' for Ava", detailed.Output);
        // Pat's female and male bodies conflict, so no presentation can be determined.
        Assert.Contains("Could not determine voice presentation for NPC 'Pat'. Add an override in " + Path.Combine(detailed.PluginFolder, "NpcVoiceOverrides.txt"), detailed.Output);
    }
}
