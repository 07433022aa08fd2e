/*
 * Captures a temporary folder, edits it, and checks what the checkpoint's Compare reports, what
 * List skips and what Restore puts back; every check runs against the state taken by Capture, so
 * the edits must come after it.
 */
using brireVik.Agents;

public class RepositoryCheckpointTests
{
    [Fact]
    public void ComparesAndRestoresChangedAddedAndDeletedFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "src", "a.cs"), "one\ntwo\nthree\n");
        File.WriteAllText(Path.Combine(root, "gone.txt"), "bye\n");
        var checkpoint = RepositoryCheckpoint.Capture(root);

        File.WriteAllText(Path.Combine(root, "src", "a.cs"), "one\n2\nthree\n");
        File.WriteAllText(Path.Combine(root, "new.txt"), "hello\n");
        File.Delete(Path.Combine(root, "gone.txt"));
        // This file is written under bin after capture, yet it must not surface as an added
        // change, because List leaves that folder out.
        File.WriteAllText(Path.Combine(root, "bin", "out.dll"), "skipped");

        var changes = checkpoint.Compare();
        // Changes are sorted by their forward-slash path, so the deleted root file comes before
        // new.txt and src/a.cs.
        Assert.Equal(["gone.txt", "new.txt", "src/a.cs"], changes.Select(c => c.Path));
        Assert.Equal(["deleted", "added", "modified"], changes.Select(c => c.Status));
        var modified = changes[2];
        // Replacing the line "two" with "2" counts as one added line and one removed line.
        Assert.Equal((1, 1), (modified.Added, modified.Removed));
        Assert.Contains("-two\n+2\n", modified.Diff);
        Assert.Equal("+hello\n", changes[1].Diff);
        Assert.DoesNotContain("bin/out.dll", RepositoryCheckpoint.List(root));

        checkpoint.Restore("src/a.cs");
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(Path.Combine(root, "src", "a.cs")));
        Assert.Equal(2, checkpoint.Compare().Count);

        // A null path restores everything: new.txt goes away and gone.txt is written back.
        checkpoint.Restore(null);
        Assert.Empty(checkpoint.Compare());
        Assert.False(File.Exists(Path.Combine(root, "new.txt")));
        Assert.Equal("bye\n", File.ReadAllText(Path.Combine(root, "gone.txt")));
    }

    [Fact]
    public void AFileOverTheSizeCapIsNotTakenForANewOneAndOneThatOutgrowsItIsRestored()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "large.txt"), new string('x', 600_000));
        File.WriteAllText(Path.Combine(root, "grows.txt"), "small\n");
        var checkpoint = RepositoryCheckpoint.Capture(root);

        File.WriteAllText(Path.Combine(root, "large.txt"), "now small\n");
        File.WriteAllText(Path.Combine(root, "grows.txt"), new string('y', 600_000));
        // large.txt was over the cap at capture, so it is not taken for a new file after it
        // shrinks; only grows.txt is reported.
        Assert.Equal([("grows.txt", "modified")], checkpoint.Compare().Select(c => (c.Path, c.Status)));

        checkpoint.Restore(null);
        Assert.Equal("now small\n", File.ReadAllText(Path.Combine(root, "large.txt")));
        Assert.Equal("small\n", File.ReadAllText(Path.Combine(root, "grows.txt")));
    }
}
