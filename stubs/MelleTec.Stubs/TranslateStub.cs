// Stand-in for Google's public translation endpoint (translate.googleapis.com/translate_a/single, client=gtx):
// a plain stand-in that "translates" each sentence by prefixing 【译】, answering in the endpoint's nested array shape.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace MelleTec.Stubs;

public static class TranslateStub
{
    public const string Host = "translate.googleapis.com";

    public static void Register(StubWeb web) => web.Map(Host, ctx =>
    {
        var text = ctx.Request.Query["q"].ToString();
        if (ctx.Request.Path != "/translate_a/single" || text.Length == 0)
        {
            ctx.Response.StatusCode = 400;
            return Task.CompletedTask;
        }
        // One segment per sentence: [translation, original, null, null, 10].
        var segments = Regex.Matches(text, @"[^.!?]+[.!?]*\s*|[.!?]+\s*")
            .Select(m => new object?[] { "【译】" + m.Value, m.Value, null, null, 10 });
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(new object?[] { segments, null, "en" }));
    });
}
