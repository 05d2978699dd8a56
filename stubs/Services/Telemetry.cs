namespace Services
{
    /// <summary>The telemetry sink of addin-service.example: records each event (prints it).</summary>
    [Hosts("addin-service.example")]
    internal static class Telemetry
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/lanhanup/api/event.php") return null;
            System.Console.WriteLine($"event {c["event"]} platform={c["platform"]} build={c["build"]} hash={c["hardware_hash"]}");
            return Reply.Json(new { ok = true });
        }
    }
}
