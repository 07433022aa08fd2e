/*
 * Unit tests with no agent process: parsing prompts back from their tagged form, deriving titles,
 * cleaning conversation titles, and reducing provider error JSON to a message.
 */
using brireVik.Agents;

public class PromptTests
{
    [Fact]
    public void TaggedPromptParsesBackIntoTextTagsAndFiles()
    {
        var prompt = new AgentPrompt("Smooth the curve\nplease", [("active-script", "Components/A.cs"), ("selection", "2 curves")],
            ["Core/MyCore.cs", "Components/A.cs"], []);

        // WithFiles keeps the file list in the text, while Tagged drops it, so parsing a Tagged
        // prompt yields no files.
        var (display, context, files) = AgentPrompt.Parse(prompt.WithFiles());
        Assert.Equal("Smooth the curve\nplease", display);
        Assert.Equal(["active-script", "selection"], context);
        Assert.Equal(["Core/MyCore.cs", "Components/A.cs"], files);
        Assert.Empty(AgentPrompt.Parse(prompt.Tagged()).Files);

        // The older header format still parses: its header lines map to the "active-script"
        // context, and the last line is the display text.
        var legacy = AgentPrompt.Parse("brireVik active Script: A\nPorts: x\nLast result: ok\nError: none\nFix it");
        Assert.Equal("Fix it", legacy.Display);
        Assert.Equal(["active-script"], legacy.Context);

        Assert.Equal("Smooth the curve", AgentPrompt.Title(prompt.WithFiles()));
        // A prompt that is only a tagged block has no text left to title it.
        Assert.Null(AgentPrompt.Title("[brirevik://selection]\nx\n[/brirevik]\n"));
        // Titles are cut to 160 characters: 300 in, 160 out.
        Assert.Equal(160, AgentPrompt.Title(new string('a', 300))!.Length);
    }

    [Theory]
    [InlineData("**Title:** \"Hex grid attractor.\"\nmore", "Hex grid attractor")]
    [InlineData("\n\n  ", null)]
    [InlineData("A very long title that goes on and on well past the fifty character limit", "A very long title that goes on and on well past t…")]
    public void ConversationTitleIsCleaned(string output, string? title) => Assert.Equal(title, ConversationTitle.Clean(output));

    [Fact]
    public void TurnResultMessageStripsTheProvidersErrorJson()
    {
        // The leading status "429" is kept along with the nested message; text that does not parse
        // as JSON passes through unchanged.
        Assert.Equal("429 Rate limited", new TurnResult("error", "429 {\"type\":\"error\",\"error\":{\"message\":\"Rate limited\"}}").Message);
        Assert.Equal("Overloaded", new TurnResult("error", "{\"message\":\"Overloaded\"}").Message);
        Assert.Equal("plain { broken", new TurnResult("error", "plain { broken").Message);
        Assert.Null(new TurnResult("end_turn").Message);
    }
}
