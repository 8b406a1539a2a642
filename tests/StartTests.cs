/*
 * Checks that the plugins start from their data folder. A clean start logs each plugin's ready
 * line with no errors and leaves every behaviour on the manager enabled. A broken or missing file
 * logs one error from its own plugin and disables only that plugin, and a config switch keeps the
 * full body out.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void EveryPluginStartsFromItsFiles()
    {
        using var world = new World();
        // The part, mesh, material and surface counts in these ready lines come from the data
        // files that each plugin read.
        Assert.Contains("[Info:SOLRABEX First Person Arms] SOLRABEX ARMS READY 4 Knuckleblaster parts, 4 Whiplash parts", world.Log);
        Assert.Contains("[Info:CYDETRO First Person] TETO MATERIALS 2/3, 1 image textures", world.Log);
        Assert.Contains("[Info:CYDETRO First Person] TETO ARMS READY 2 source meshes", world.Log);
        Assert.Contains("[Info:CYDETRO Full Body] Full body bundle and materials ready", world.Log);
        Assert.Contains("[Info:SOLRABEX V2 Encounters] SOLRABEX V2 READY (2/2 surfaces)", world.Log);
        Assert.DoesNotContain("[Error", world.Log);
        Assert.True(world.Manager.GetComponents<Behaviour>().All(p => p.enabled));
    }

    [Theory]
    [InlineData("knuckleblaster.mesh", "trailing", "SOLRABEX First Person Arms", "InvalidDataException")]
    [InlineData("whiplash.mesh", "empty", "SOLRABEX First Person Arms", "Empty arm")]
    [InlineData("tetoarms", "missing", "CYDETRO First Person", "Cannot load tetoarms bundle")]
    [InlineData("v2-4-4.mesh", "trailing", "SOLRABEX V2 Encounters", "InvalidDataException")]
    [InlineData("v2-1-4.mesh", "triangle", "SOLRABEX V2 Encounters", "Invalid triangle index")]
    public void BadFileDisablesItsPlugin(string file, string fault, string plugin, string error)
    {
        // The lambda damages one file for each case. "missing" deletes it, "empty" writes the
        // 4-byte "G4A1" tag plus twelve zero bytes, "triangle" replaces the last index with 99,
        // and any other case appends one zero byte.
        using var world = new World(folder =>
        {
            var path = Path.Combine(folder, file);
            if (fault == "missing") File.Delete(path);
            else if (fault == "empty") File.WriteAllBytes(path, Encoding.ASCII.GetBytes("G4A1").Concat(new byte[12]).ToArray());
            // The file's last four bytes are its last triangle index.
            else if (fault == "triangle") World.Patch(path, bytes => bytes.Take(bytes.Length - 4).Concat(System.BitConverter.GetBytes(99)).ToArray());
            else World.Patch(path, bytes => bytes.Append((byte)0).ToArray());
        });
        // Exactly one error line must contain the expected text, and it must carry the prefix of
        // the plugin that owns the file.
        Assert.StartsWith($"[Error:{plugin}] ", world.Log.Split('\n').Single(l => l.StartsWith("[Error") && l.Contains(error)));
        var disabled = world.Manager.GetComponents<BepInEx.BaseUnityPlugin>().Where(p => !p.enabled).ToList();
        // Exactly one plugin ends up disabled, and it is the one named for this case.
        Assert.Equal(plugin, Assert.Single(disabled).Info.Metadata.Name);
    }

    [Fact]
    public void FullBodyDisabledInConfigDoesNothing()
    {
        // With FullBodyEnabled set to false, no "Full body" line is logged, while the first-person
        // arm fit still runs.
        using var world = new World(folder => File.WriteAllText(Path.Combine(folder, "cydetro.body.cfg"), "[Appearance]\nFullBodyEnabled = false\n"));
        Level.Spawn();
        world.Frames(3);
        Assert.DoesNotContain("Full body", world.Log);
        Assert.Contains("SOLRABEX FIT", world.Log);
    }
}
