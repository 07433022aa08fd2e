using System.Text.Json;
using brireVik.Extensions;

namespace MyExtension;

/// <summary>The Extension: brireVik creates it when this folder compiles and calls Activate. Saving a
/// change here loads the next generation.</summary>
public sealed class MyExtension : IBrireVikExtension
{
    public void Activate(ExtensionContext ctx)
    {
        ExtensionView view = ctx.OpenView("MyExtension", "index.html");
        // The page sends "hello" with a text; the answer goes back as "hello.reply".
        view.On("hello", payload =>
        {
            string text = payload.ValueKind == JsonValueKind.String ? payload.GetString()! : payload.GetRawText();
            view.Post("hello.reply", new { text = "MyExtension heard: " + text, scripts = ctx.Scripts.List().Count });
        });
    }
}
