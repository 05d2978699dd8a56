namespace Services
{
    /// <summary>The feedback service: records each message (prints it); an empty one is refused.</summary>
    [Hosts("www.maps-tool.example")]
    internal static class Feedback
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/upload/api/feedback.php") return null;
            if (string.IsNullOrWhiteSpace(c["content"])) return Reply.Json(new { ok = false, msg = "反馈内容为空" }, 400);
            System.Console.WriteLine($"feedback [{c["platform"]} {c["status_type"]} {c["hardware_hash"]}] {c["content"]}");
            return Reply.Json(new { ok = true });
        }
    }
}
