/* Native bridge between the subtitle patch (RuntimePatch.cs, NativeMethods) and libass.
 * Built by AssSubtitleRuntimePatch.csproj with cc and pkg-config libass into libass_bridge.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <ass/ass.h>

typedef struct
{
    ASS_Library *library;
    ASS_Renderer *renderer;
    ASS_Track *track;
    int width;
    int height;
} AssBridge;

void ass_bridge_destroy(AssBridge *bridge);

AssBridge *ass_bridge_create_from_memory(const char *ass, int assLength, const char *font, int fontLength,
                                         const char *fallbackFontPath, int width, int height)
{
    if (ass == NULL || assLength <= 0)
        return NULL;

    AssBridge *bridge = calloc(1, sizeof(AssBridge));
    if (bridge == NULL)
        return NULL;
    bridge->library = ass_library_init();
    if (bridge->library != NULL)
        bridge->renderer = ass_renderer_init(bridge->library);
    if (bridge->renderer == NULL)
    {
        ass_bridge_destroy(bridge);
        return NULL;
    }

    if (font != NULL && fontLength > 0)
        ass_add_font(bridge->library, "bridge-font", font, fontLength);

    /* ass_read_memory parses a writable copy of the script. */
    char *script = malloc((size_t)assLength + 1);
    if (script != NULL)
    {
        memcpy(script, ass, (size_t)assLength);
        script[assLength] = '\0';
        bridge->track = ass_read_memory(bridge->library, script, (size_t)assLength, NULL);
        free(script);
    }
    if (bridge->track == NULL)
    {
        ass_bridge_destroy(bridge);
        return NULL;
    }

    const char *fallback = (fallbackFontPath != NULL && fallbackFontPath[0] != '\0') ? fallbackFontPath : NULL;
    ass_set_fonts(bridge->renderer, fallback, "sans-serif", ASS_FONTPROVIDER_AUTODETECT, NULL, 1);
    ass_set_frame_size(bridge->renderer, width, height);
    ass_set_storage_size(bridge->renderer, width, height);
    bridge->width = width;
    bridge->height = height;
    return bridge;
}

void ass_bridge_set_frame_size(AssBridge *bridge, int width, int height)
{
    if (bridge == NULL)
        return;
    ass_set_frame_size(bridge->renderer, width, height);
    ass_set_storage_size(bridge->renderer, width, height);
    bridge->width = width;
    bridge->height = height;
}

/* Blends one libass glyph bitmap (alpha mask + colour 0xRRGGBBAA, AA = transparency) over a
 * straight-alpha RGBA buffer. */
static void blend_image(const ASS_Image *image, uint8_t *rgba, int stride, int width, int height)
{
    uint32_t color = image->color;
    uint32_t r = (color >> 24) & 0xFF;
    uint32_t g = (color >> 16) & 0xFF;
    uint32_t b = (color >> 8) & 0xFF;
    uint32_t opacity = 255 - (color & 0xFF);

    for (int y = 0; y < image->h; y++)
    {
        int dy = image->dst_y + y;
        if (dy < 0 || dy >= height)
            continue;
        const unsigned char *src = image->bitmap + (size_t)y * image->stride;
        uint8_t *row = rgba + (size_t)dy * stride;
        for (int x = 0; x < image->w; x++)
        {
            int dx = image->dst_x + x;
            if (dx < 0 || dx >= width)
                continue;
            uint32_t a = src[x] * opacity / 255;
            if (a == 0)
                continue;
            uint8_t *p = row + (size_t)dx * 4;
            uint32_t da = p[3];
            uint32_t outA = a + da * (255 - a) / 255;
            p[0] = (uint8_t)((r * a + p[0] * da * (255 - a) / 255) / outA);
            p[1] = (uint8_t)((g * a + p[1] * da * (255 - a) / 255) / outA);
            p[2] = (uint8_t)((b * a + p[2] * da * (255 - a) / 255) / outA);
            p[3] = (uint8_t)outA;
        }
    }
}

int ass_bridge_render_rgba(AssBridge *bridge, int64_t timeMs, uint8_t *rgba, int stride)
{
    if (bridge == NULL || rgba == NULL || stride < bridge->width * 4)
        return -1;

    int changed = 0;
    ASS_Image *image = ass_render_frame(bridge->renderer, bridge->track, (long long)timeMs, &changed);
    if (changed == 0)
        return 0;

    memset(rgba, 0, (size_t)stride * bridge->height);
    for (; image != NULL; image = image->next)
        blend_image(image, rgba, stride, bridge->width, bridge->height);
    return 1;
}

void ass_bridge_destroy(AssBridge *bridge)
{
    if (bridge == NULL)
        return;
    if (bridge->track != NULL)
        ass_free_track(bridge->track);
    if (bridge->renderer != NULL)
        ass_renderer_done(bridge->renderer);
    if (bridge->library != NULL)
        ass_library_done(bridge->library);
    free(bridge);
}
