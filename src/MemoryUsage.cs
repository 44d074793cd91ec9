/*
 * Managed heap size in megabytes, measured after forcing a full collection.
 */
using System;

class MemoryUsage
{
    public static float GetMemoryMegabytes()
    {
        return GC.GetTotalMemory(forceFullCollection: true) / (float)(1024 * 1024);
    }
}
