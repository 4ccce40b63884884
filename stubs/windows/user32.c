/*
 * Stand-in for Windows' user32.dll, for running the launcher under Mono on Linux.
 * It holds only EnumDisplaySettingsW for the current mode, answered from the X display:
 * its width and height (Xlib) and its refresh rate where RandR gives one.
 * Mono looks for user32.dll as libuser32.so on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xrandr.h>

/* DEVMODEW, field for field, with the display branch of its unions. */
typedef struct {
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion;
    uint16_t dmDriverVersion;
    uint16_t dmSize;
    uint16_t dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX;
    int32_t dmPositionY;
    uint32_t dmDisplayOrientation;
    uint32_t dmDisplayFixedOutput;
    int16_t dmColor;
    int16_t dmDuplex;
    int16_t dmYResolution;
    int16_t dmTTOption;
    int16_t dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel;
    uint32_t dmPelsWidth;
    uint32_t dmPelsHeight;
    uint32_t dmDisplayFlags;
    uint32_t dmDisplayFrequency;
} DEVMODEW;

#define ENUM_CURRENT_SETTINGS ((uint32_t)-1)
#define DM_BITSPERPEL 0x00040000
#define DM_PELSWIDTH 0x00080000
#define DM_PELSHEIGHT 0x00100000
#define DM_DISPLAYFREQUENCY 0x00400000

int EnumDisplaySettingsW(const uint16_t *device, uint32_t mode, DEVMODEW *dm)
{
    if (device != NULL || mode != ENUM_CURRENT_SETTINGS || dm == NULL) return 0;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL) return 0;
    int screen = DefaultScreen(display);
    dm->dmPelsWidth = (uint32_t)DisplayWidth(display, screen);
    dm->dmPelsHeight = (uint32_t)DisplayHeight(display, screen);
    dm->dmBitsPerPel = (uint32_t)DefaultDepth(display, screen);
    dm->dmDisplayFrequency = 0;
    int event, error;
    if (XRRQueryExtension(display, &event, &error)) {
        XRRScreenConfiguration *config = XRRGetScreenInfo(display, RootWindow(display, screen));
        if (config != NULL) {
            short rate = XRRConfigCurrentRate(config);
            if (rate > 0) dm->dmDisplayFrequency = (uint32_t)rate;
            XRRFreeScreenConfigInfo(config);
        }
    }
    dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    XCloseDisplay(display);
    return 1;
}
