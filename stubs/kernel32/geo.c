/* Stand-in for the user's Windows geo setting (kernel32's GetUserGeoID and GetGeoInfoA), taken from
   the locale (LC_ALL, else LANG, e.g. en_US.UTF-8). Mono sends kernel32.dll to the process itself,
   so this library answers when it is loaded with LD_PRELOAD. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define GEO_RFC1766 6

static const char *locale_name(void)
{
    const char *name = getenv("LC_ALL");
    if (name == NULL || *name == '\0')
        name = getenv("LANG");
    return name == NULL ? "" : name;
}

/* The id holds the territory's two letters, one a byte; -1 when the locale names no territory. */
int GetUserGeoID(int geoClass)
{
    const char *territory = strchr(locale_name(), '_');
    if (territory == NULL || strlen(territory) < 3)
        return -1;
    return (territory[1] << 8) | territory[2];
}

/* For GEO_RFC1766 writes "<language>-<TERRITORY>" (en-US) and returns its length with the NUL. */
int GetGeoInfoA(int geoId, int geoType, char *data, int size, int langId)
{
    const char *name = locale_name();
    const char *end = strchr(name, '_');
    int languageLength = end == NULL ? 0 : (int)(end - name);
    if (geoType != GEO_RFC1766 || geoId == -1 || languageLength + 4 > size)
        return 0;
    return snprintf(data, size, "%.*s-%c%c", languageLength, name, (geoId >> 8) & 0xff, geoId & 0xff) + 1;
}
