/* A native plugin for the tests: it exports what Plugin.IsValid looks up and fills its PluginData.
   Built without CreatePlugin (-DNO_CREATE_PLUGIN) it lacks one export. */
#include <string.h>

typedef struct
{
    char Name[256];
    char Author[256];
    double InterfaceVersion;
    double PluginVersion;
    int Priority;
} PluginData;

double GetInterfaceVersion(void) { return 3.0; }

void CreatePluginData(PluginData *data)
{
    strcpy(data->Name, "clock");
    strcpy(data->Author, "Velnodex Tests");
    data->InterfaceVersion = 3.0;
    data->PluginVersion = 1.5;
    data->Priority = 7;
}

#ifndef NO_CREATE_PLUGIN
void *CreatePlugin(void) { return 0; }
#endif
