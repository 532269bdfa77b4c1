namespace SydeVan;

// 메모리 사용량 — 게임·그래픽·기타의 몫과 그 합.
internal readonly record struct MemoryUse(long Game, long Graphics, long Other)
{
    /// <summary>
    /// The plain sum of the three parts. No part is clamped.
    /// </summary>
    public long Total => Game + Graphics + Other;
}
