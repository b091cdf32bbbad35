/* Stand-in for the game's IL2CPP runtime (GameAssembly), for tests only. It exports the il2cpp_*
 * functions that src/ calls, over plain structs that the tests declare through the stub_* exports.
 * Objects are memory the tests lay out, whose first word is their class. Not thread-safe. */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct Class Class;
typedef struct { char *name; Class *klass; } Type;
typedef struct { char *name; Type *type; int flags; size_t offset; } Field;
typedef struct { void *pointer; char *name; Type *ret; Type **params; uint32_t count; uint32_t flags; bool generic; } Method;
typedef struct { char *name; } Image;
typedef struct { Image *image; } Assembly;
struct Class {
    Image *image; char *ns; char *name; int32_t value_size; Class *element;
    Field *fields[32]; intptr_t field_count; Method *methods[32]; intptr_t method_count;
};

static int domain;
static Assembly *assemblies[64];
static size_t assembly_count;
static Class *classes[256];
static int class_count;

static Type *new_type(const char *name, Class *klass) {
    Type *t = calloc(1, sizeof *t);
    t->name = strdup(name); t->klass = klass;
    return t;
}

Image *stub_image(const char *name) {
    Image *image = calloc(1, sizeof *image);
    Assembly *assembly = calloc(1, sizeof *assembly);
    image->name = strdup(name); assembly->image = image;
    assemblies[assembly_count++] = assembly;
    return image;
}

Class *stub_class(Image *image, const char *ns, const char *name, int32_t value_size, Class *element) {
    Class *c = calloc(1, sizeof *c);
    c->image = image; c->ns = strdup(ns); c->name = strdup(name); c->value_size = value_size; c->element = element;
    classes[class_count++] = c;
    return c;
}

Field *stub_field(Class *klass, const char *name, const char *type, Class *type_class, int flags, size_t offset) {
    Field *f = calloc(1, sizeof *f);
    f->name = strdup(name); f->type = new_type(type, type_class); f->flags = flags; f->offset = offset;
    klass->fields[klass->field_count++] = f;
    return f;
}

Method *stub_method(Class *klass, const char *name, void *pointer, const char *ret, const char **params, uint32_t count, uint32_t flags, bool generic) {
    Method *m = calloc(1, sizeof *m);
    m->pointer = pointer; m->name = strdup(name); m->ret = new_type(ret, NULL);
    m->params = calloc(count + 1, sizeof *m->params); m->count = count; m->flags = flags; m->generic = generic;
    for (uint32_t i = 0; i < count; i++) m->params[i] = new_type(params[i], NULL);
    klass->methods[klass->method_count++] = m;
    return m;
}

static void *next(void **items, intptr_t count, void **iter) {
    intptr_t i = (intptr_t)*iter;
    if (i >= count) return NULL;
    *iter = (void *)(i + 1);
    return items[i];
}

void *il2cpp_domain_get(void) { return &domain; }
Assembly **il2cpp_domain_get_assemblies(void *d, size_t *size) { *size = assembly_count; return assemblies; }
Image *il2cpp_assembly_get_image(Assembly *assembly) { return assembly->image; }
const char *il2cpp_image_get_name(Image *image) { return image->name; }

Class *il2cpp_class_from_name(Image *image, const char *ns, const char *name) {
    for (int i = 0; i < class_count; i++)
        if (classes[i]->image == image && !strcmp(classes[i]->ns, ns) && !strcmp(classes[i]->name, name)) return classes[i];
    return NULL;
}

Method *il2cpp_class_get_methods(Class *klass, void **iter) { return next((void **)klass->methods, klass->method_count, iter); }
const char *il2cpp_method_get_name(Method *m) { return m->name; }
Type *il2cpp_method_get_return_type(Method *m) { return m->ret; }
uint32_t il2cpp_method_get_param_count(Method *m) { return m->count; }
Type *il2cpp_method_get_param(Method *m, uint32_t index) { return index < m->count ? m->params[index] : NULL; }
uint32_t il2cpp_method_get_flags(Method *m, uint32_t *iflags) { if (iflags) *iflags = 0; return m->flags; }
bool il2cpp_method_is_generic(Method *m) { return m->generic; }

char *il2cpp_type_get_name(Type *type) { return strdup(type->name); }
void il2cpp_free(void *p) { free(p); }
Class *il2cpp_class_from_type(Type *type) { return type->klass; }

Field *il2cpp_class_get_fields(Class *klass, void **iter) { return next((void **)klass->fields, klass->field_count, iter); }
Field *il2cpp_class_get_field_from_name(Class *klass, const char *name) {
    for (intptr_t i = 0; i < klass->field_count; i++) if (!strcmp(klass->fields[i]->name, name)) return klass->fields[i];
    return NULL;
}
const char *il2cpp_field_get_name(Field *f) { return f->name; }
Type *il2cpp_field_get_type(Field *f) { return f->type; }
int il2cpp_field_get_flags(Field *f) { return f->flags; }
size_t il2cpp_field_get_offset(Field *f) { return f->offset; }

int32_t il2cpp_class_value_size(Class *klass, uint32_t *align) { if (align) *align = 8; return klass->value_size; }
Class *il2cpp_class_get_element_class(Class *klass) { return klass->element; }
Class *il2cpp_object_get_class(void *obj) { return *(Class **)obj; }
