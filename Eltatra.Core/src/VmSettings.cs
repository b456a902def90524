/*
 * Holds the VM's CPU, memory, disk and accelerator settings for JSON, dropping the optional
 * sharing and microphone fields when null. Recommended derives defaults from host resources, and
 * Validate enforces host-relative limits.
 */
using System;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

public sealed record VmSettings
{
    [JsonPropertyName("cpus")] public int Cpus { get; set; } = 2;
    [JsonPropertyName("memoryGiB")] public int MemoryGiB { get; set; } = 4;
    [JsonPropertyName("diskGiB")] public int DiskGiB { get; set; } = 40;
    [JsonPropertyName("accelerator")] public string Accelerator { get; set; } = "whpx";
    [JsonPropertyName("sharedFolder"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SharedFolder { get; set; }
    [JsonPropertyName("sharedReadOnly"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? SharedReadOnly { get; set; }
    [JsonPropertyName("microphone"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Microphone { get; set; }

    public static VmSettings Recommended(int hostCpus, ulong hostMemory, int diskGiB = 40)
    {
        // Leaves one host core free; a single-core host still gets 1.
        var maxCpus = Math.Max(1, hostCpus - 1);
        // Truncating division, so a 15 GiB host gives 7.
        var halfMemoryGiB = (int)(hostMemory / 2 / 1024 / 1024 / 1024);
        return new VmSettings
        {
            Cpus = Math.Min(maxCpus, Math.Min(8, Math.Max(2, hostCpus / 2))),
            MemoryGiB = Math.Max(2, Math.Min(16, halfMemoryGiB)),
            DiskGiB = diskGiB
        };
    }

    public void Validate(int hostCpus, ulong hostMemory)
    {
        if (Cpus < 1 || Cpus > Math.Max(1, hostCpus - 1)) throw new WorkspaceException("CPU 配置超出范围；请至少为宿主保留一个核心。");
        // Widening to ulong before multiplying keeps the byte count from overflowing int.
        if (MemoryGiB < 2 || (ulong)MemoryGiB * 1024 * 1024 * 1024 > hostMemory / 2)
            throw new WorkspaceException("内存至少 2 GB，且不能超过宿主内存的一半。");
        if (DiskGiB is < 20 or > 512) throw new WorkspaceException("磁盘容量必须在 20–512 GB 之间。");
        // Any other accelerator string, including a different letter case, is rejected.
        if (Accelerator is not ("whpx" or "tcg" or "hvf" or "kvm")) throw new WorkspaceException("不支持的加速方式。");
    }
}
