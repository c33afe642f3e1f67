/*
 * Stand-in for the game's IL2CPP runtime (GameAssembly.dll): the il2cpp_* API calls the plug-in
 * imports, over a small registry of images, classes, fields and methods that the C# player fills
 * through the ga_* setup calls. Everything (records, name strings, static storage, game objects)
 * is bump-allocated, zeroed, from one arena mapped at the fixed address 0x200000000, so that every
 * pointer falls inside the range the plug-in trusts on x86-64 and arm64 alike.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define EXPORT __attribute__((visibility("default")))
#define ARENA_BASE ((uintptr_t)0x200000000ULL)
#define ARENA_SIZE ((size_t)64 << 20)
#define MAX_IMAGES 16
#define MAX_CLASSES 64
#define MAX_FIELDS 32
#define MAX_METHODS 16
#define FIELD_ATTRIBUTE_STATIC 0x10

typedef struct Class Class;

/* FieldInfo: IL2CPP order for name/type/parent/offset/token, then the stand-in's own data. */
typedef struct Field {
    const char *name;     /* +0 */
    void *type;           /* +8  (unused) */
    Class *parent;        /* +16 */
    int32_t offset;       /* +24 */
    uint32_t token;       /* +28 */
    uint32_t flags;       /* +32 */
    uint32_t size;        /* +36 */
    void *static_data;    /* +40 */
} Field;

/* MethodInfo: methodPointer +0, invoker +8, name +16, klass +24, return type +32, parameters +40. */
typedef struct Method {
    void *method_pointer;
    void *invoker;
    const char *name;
    Class *klass;
    void *return_type;
    void *parameters;
    uint32_t token;
    uint32_t flags;
    uint8_t parameters_count;
    uint8_t pad[7];
    uint64_t reserved[4];
} Method;

typedef struct Image {
    const char *name;
    void *assembly;
    size_t class_count;
    Class *classes[MAX_CLASSES];
} Image;

typedef struct Assembly {
    Image *image;
} Assembly;

/* Il2CppClass: image +0, gc_desc +8, name +16, namespace +24, then the stand-in's own data. */
struct Class {
    Image *image;
    void *gc_desc;
    const char *name;
    const char *namespaze;
    uint64_t reserved[8];
    uint32_t instance_size;
    uint32_t field_count;
    uint32_t method_count;
    uint32_t pad;
    Field *fields[MAX_FIELDS];
    Method *methods[MAX_METHODS];
};

typedef struct Domain {
    const char *name;
    size_t assembly_count;
    Assembly *assemblies[MAX_IMAGES];
} Domain;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static uint8_t *arena;
static size_t arena_used;
static Domain *domain;

static void *alloc_locked(size_t size);

static void arena_init(void)
{
    void *p = mmap((void *)ARENA_BASE, ARENA_SIZE, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
    if (p != (void *)ARENA_BASE) {
        fprintf(stderr, "GameAssembly stand-in: cannot map the arena at %p (got %p)\n",
                (void *)ARENA_BASE, p);
        abort();
    }
    arena = p;
    arena_used = 0;
    domain = alloc_locked(sizeof(Domain));
}

static void *alloc_locked(size_t size)
{
    size_t aligned = (size + 15) & ~(size_t)15;
    if (aligned == 0)
        aligned = 16;
    if (arena_used + aligned > ARENA_SIZE) {
        fprintf(stderr, "GameAssembly stand-in: arena exhausted\n");
        abort();
    }
    void *p = arena + arena_used;
    arena_used += aligned;
    return p; /* fresh anonymous pages are zero and nothing is ever freed */
}

static void *alloc(size_t size)
{
    pthread_once(&once, arena_init);
    pthread_mutex_lock(&lock);
    void *p = alloc_locked(size);
    pthread_mutex_unlock(&lock);
    return p;
}

static const char *dup_str(const char *s)
{
    if (!s)
        s = "";
    size_t n = strlen(s) + 1;
    char *p = alloc(n);
    memcpy(p, s, n);
    return p;
}

/* ---- setup calls for the C# side ---- */

EXPORT void *ga_alloc(size_t size) { return alloc(size); }

EXPORT void *ga_new_object(void *klass)
{
    Class *k = klass;
    size_t size = k && k->instance_size >= 16 ? k->instance_size : 16;
    void **obj = alloc(size);
    obj[0] = klass;
    return obj;
}

EXPORT void *ga_register_image(const char *name)
{
    Image *image = alloc(sizeof(Image));
    Assembly *assembly = alloc(sizeof(Assembly));
    image->name = dup_str(name);
    image->assembly = assembly;
    assembly->image = image;
    pthread_mutex_lock(&lock);
    if (domain->assembly_count < MAX_IMAGES)
        domain->assemblies[domain->assembly_count++] = assembly;
    pthread_mutex_unlock(&lock);
    return image;
}

EXPORT void *ga_register_class(void *image, const char *namespaze, const char *name, uint32_t instance_size)
{
    Image *img = image;
    Class *k = alloc(sizeof(Class));
    k->image = img;
    k->name = dup_str(name);
    k->namespaze = dup_str(namespaze);
    k->instance_size = instance_size;
    pthread_mutex_lock(&lock);
    if (img->class_count < MAX_CLASSES)
        img->classes[img->class_count++] = k;
    pthread_mutex_unlock(&lock);
    return k;
}

EXPORT void *ga_register_field(void *klass, const char *name, int32_t offset, int32_t is_static, uint32_t size)
{
    Class *k = klass;
    Field *f = alloc(sizeof(Field));
    f->name = dup_str(name);
    f->parent = k;
    f->offset = offset;
    f->size = size;
    if (is_static) {
        f->flags = FIELD_ATTRIBUTE_STATIC;
        f->static_data = alloc(size < 8 ? 8 : size);
    }
    pthread_mutex_lock(&lock);
    if (k->field_count < MAX_FIELDS)
        k->fields[k->field_count++] = f;
    pthread_mutex_unlock(&lock);
    return f;
}

EXPORT void *ga_register_method(void *klass, const char *name, void *code, int32_t param_count)
{
    Class *k = klass;
    Method *m = alloc(sizeof(Method));
    m->method_pointer = code;
    m->name = dup_str(name);
    m->klass = k;
    m->parameters_count = (uint8_t)param_count;
    pthread_mutex_lock(&lock);
    if (k->method_count < MAX_METHODS)
        k->methods[k->method_count++] = m;
    pthread_mutex_unlock(&lock);
    return m;
}

EXPORT void *ga_static_field_address(void *field) { return field ? ((Field *)field)->static_data : NULL; }

/* ---- the IL2CPP API ---- */

EXPORT void *il2cpp_domain_get(void)
{
    pthread_once(&once, arena_init);
    return domain;
}

EXPORT void *il2cpp_thread_attach(void *d)
{
    (void)d;
    static __thread uint64_t thread_token;
    return &thread_token;
}

EXPORT void **il2cpp_domain_get_assemblies(void *d, size_t *size)
{
    Domain *dom = d ? d : il2cpp_domain_get();
    if (size)
        *size = dom->assembly_count;
    return (void **)dom->assemblies;
}

EXPORT void *il2cpp_assembly_get_image(void *assembly) { return assembly ? ((Assembly *)assembly)->image : NULL; }

EXPORT const char *il2cpp_image_get_name(void *image) { return image ? ((Image *)image)->name : NULL; }

EXPORT size_t il2cpp_image_get_class_count(void *image) { return image ? ((Image *)image)->class_count : 0; }

EXPORT void *il2cpp_image_get_class(void *image, size_t index)
{
    Image *img = image;
    return img && index < img->class_count ? img->classes[index] : NULL;
}

/* The iterator holds the index of the next entry plus one (NULL at the start). */
EXPORT void *il2cpp_class_get_fields(void *klass, void **iter)
{
    Class *k = klass;
    if (!k || !iter)
        return NULL;
    size_t i = (size_t)(uintptr_t)*iter;
    if (i >= k->field_count)
        return NULL;
    *iter = (void *)(uintptr_t)(i + 1);
    return k->fields[i];
}

EXPORT void *il2cpp_class_get_methods(void *klass, void **iter)
{
    Class *k = klass;
    if (!k || !iter)
        return NULL;
    size_t i = (size_t)(uintptr_t)*iter;
    if (i >= k->method_count)
        return NULL;
    *iter = (void *)(uintptr_t)(i + 1);
    return k->methods[i];
}

EXPORT void *il2cpp_class_get_field_from_name(void *klass, const char *name)
{
    Class *k = klass;
    if (!k || !name)
        return NULL;
    for (uint32_t i = 0; i < k->field_count; i++)
        if (strcmp(k->fields[i]->name, name) == 0)
            return k->fields[i];
    return NULL;
}

EXPORT const char *il2cpp_field_get_name(void *field) { return field ? ((Field *)field)->name : NULL; }

EXPORT uint32_t il2cpp_field_get_flags(void *field) { return field ? ((Field *)field)->flags : 0; }

EXPORT size_t il2cpp_field_get_offset(void *field) { return field ? (size_t)((Field *)field)->offset : 0; }

EXPORT void il2cpp_field_static_get_value(void *field, void *out)
{
    Field *f = field;
    if (!f || !out || !f->static_data)
        return;
    memcpy(out, f->static_data, f->size ? f->size : 8);
}

EXPORT const char *il2cpp_method_get_name(void *method) { return method ? ((Method *)method)->name : NULL; }
