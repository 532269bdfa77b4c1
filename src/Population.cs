using System.Text.Json;

namespace SydeVan;

/// <summary>
/// 온라인 채널과 AI 사냥의 합성. 채널만 0이면 다른 장소에 사람이
/// 있을 수 있으므로 "0명"을 확정하지 않는다. AI 사냥은 채널을 아예
/// 선택하지 않는 별개의 상주 차원이다.
/// </summary>
internal sealed record Population(int Players, bool Complete, string Details)
{
    public static Population Parse(JsonElement root)
    {
        // The whole report is rejected unless it lists one to five channels, the same as the range
        // allowed for channel ids.
        if (root.GetProperty("channels") is not { ValueKind: JsonValueKind.Array } channels
            || channels.GetArrayLength() < 1 || channels.GetArrayLength() > 5)
            throw new JsonException();
        HashSet<int> seen = [];
        int total = 0, online = 0;
        List<string> parts = [];
        foreach (JsonElement channel in channels.EnumerateArray())
        {
            int id = channel.GetProperty("id").GetInt32();
            bool up = channel.GetProperty("online").GetBoolean();
            int players = channel.GetProperty("players").GetInt32();
            int capacity = channel.GetProperty("capacity").GetInt32();
            // One bad channel, such as a duplicate id, a capacity outside 1 to 100, or more
            // players than capacity, rejects the whole report, so no partial total is ever shown.
            if (id is < 1 or > 5 || !seen.Add(id) || players < 0 || capacity is < 1 or > 100 || players > capacity)
                throw new JsonException();
            if (up)
            {
                total += players;
                ++online;
                parts.Add($"{id}채널 {players}명");
            }
            else parts.Add($"{id}채널 확인 불가");
        }
        // 하나도 최신 관측으로 확인되지 않으면 0명이 아니라 시스템 실패다.
        if (online == 0) throw new IOException("No fresh game presence");
        // AI hunting is optional. A missing, non-numeric, zero or out-of-range value is left out
        // and does not fail the report.
        if (root.TryGetProperty("ai_hunting", out JsonElement ai)
            && ai.ValueKind == JsonValueKind.Number && ai.TryGetInt32(out int hunting)
            && hunting is > 0 and <= 100000)
        {
            total += hunting;
            parts.Add($"AI 사냥 {hunting}명");
        }
        // Complete is true only when every listed channel is online. For example, if two of three
        // channels are up, Players counts only those two and Complete is false.
        return new(total, online == seen.Count, string.Join(" · ", parts));
    }
}
