/*
 * Stand-in for Windows' kernel32.dll VirtualQuery: answers from /proc/self/maps with the 64-bit
 * MEMORY_BASIC_INFORMATION layout. The game stand-in's arena (0x200000000, 64 MiB, never
 * unmapped) is cached after it is first seen; every other address re-reads /proc/self/maps, so
 * memory that was unmapped is never reported as committed.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define ARENA_BASE ((uint64_t)0x200000000ULL)
#define ARENA_SIZE ((uint64_t)64 << 20)
#define USER_END ((uint64_t)0x800000000000ULL)

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define PAGE_NOACCESS 0x01
#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_EXECUTE 0x10
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40

typedef struct {
    uint64_t BaseAddress;       /* +0 */
    uint64_t AllocationBase;    /* +8 */
    uint32_t AllocationProtect; /* +16 */
    uint16_t PartitionId;       /* +20 */
    uint16_t pad;
    uint64_t RegionSize;        /* +24 */
    uint32_t State;             /* +32 */
    uint32_t Protect;           /* +36 */
    uint32_t Type;              /* +40 */
    uint32_t pad2;
} MEMORY_BASIC_INFORMATION;     /* 48 bytes */

_Static_assert(sizeof(MEMORY_BASIC_INFORMATION) == 48, "MBI layout");

static volatile uint32_t arena_protect; /* non-zero once the arena mapping has been seen */

static uint32_t protect_from(int r, int w, int x)
{
    if (x)
        return w ? PAGE_EXECUTE_READWRITE : (r ? PAGE_EXECUTE_READ : PAGE_EXECUTE);
    if (w)
        return PAGE_READWRITE;
    return r ? PAGE_READONLY : PAGE_NOACCESS;
}

static void fill_committed(MEMORY_BASIC_INFORMATION *info, uint64_t start, uint64_t end, uint32_t prot)
{
    info->BaseAddress = start;
    info->AllocationBase = start;
    info->AllocationProtect = prot;
    info->RegionSize = end - start;
    info->State = MEM_COMMIT;
    info->Protect = prot;
    info->Type = MEM_PRIVATE;
}

static int hexval(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

EXPORT size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    if (!info || length < sizeof(MEMORY_BASIC_INFORMATION))
        return 0;
    uint64_t addr = (uint64_t)(uintptr_t)address;
    uint64_t page = addr & ~(uint64_t)0xFFF;
    MEMORY_BASIC_INFORMATION out = {0};

    uint32_t cached = arena_protect;
    if (cached && addr >= ARENA_BASE && addr < ARENA_BASE + ARENA_SIZE) {
        fill_committed(&out, ARENA_BASE, ARENA_BASE + ARENA_SIZE, cached);
        *info = out;
        return sizeof(out);
    }

    int fd = open("/proc/self/maps", O_RDONLY | O_CLOEXEC);
    if (fd < 0)
        return 0;

    /* Streaming parse: "start-end perms ..." per line; only the first three fields matter. */
    char buf[4096];
    int field = 0, perm_index = 0, r = 0, w = 0, x = 0, found = 0;
    uint64_t start = 0, end = 0, next_start = USER_END;
    ssize_t n;
    while (!found && (n = read(fd, buf, sizeof(buf))) > 0) {
        for (ssize_t i = 0; i < n; i++) {
            char c = buf[i];
            if (c == '\n') {
                if (field >= 2) {
                    if (addr >= start && addr < end) {
                        uint32_t prot = protect_from(r, w, x);
                        if (start <= ARENA_BASE && end >= ARENA_BASE + ARENA_SIZE) {
                            arena_protect = prot;
                            fill_committed(&out, ARENA_BASE, ARENA_BASE + ARENA_SIZE, prot);
                        } else {
                            fill_committed(&out, start, end, prot);
                        }
                        found = 1;
                        break;
                    }
                    if (start > addr && start < next_start) {
                        next_start = start;
                        found = 2; /* maps are sorted: the first mapping above ends the search */
                        break;
                    }
                }
                field = 0; perm_index = 0; r = w = x = 0; start = end = 0;
                continue;
            }
            if (field == 0) {
                int v = hexval(c);
                if (v >= 0) start = (start << 4) | (uint64_t)v;
                else if (c == '-') field = 1;
            } else if (field == 1) {
                int v = hexval(c);
                if (v >= 0) end = (end << 4) | (uint64_t)v;
                else if (c == ' ') field = 2;
            } else if (field == 2) {
                if (c == ' ') { field = 3; continue; }
                if (perm_index == 0) r = c == 'r';
                else if (perm_index == 1) w = c == 'w';
                else if (perm_index == 2) x = c == 'x';
                perm_index++;
            }
        }
    }
    close(fd);

    if (found != 1) {
        out.BaseAddress = page;
        out.AllocationBase = 0;
        out.RegionSize = next_start > page ? next_start - page : 0x1000;
        out.State = MEM_FREE;
        out.Protect = PAGE_NOACCESS;
        out.Type = 0;
    }
    *info = out;
    return sizeof(out);
}
