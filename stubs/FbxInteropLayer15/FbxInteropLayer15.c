/* Stand-in for FbxInteropLayer15.dll, the native layer over Autodesk's FBX SDK, which cannot be
   had. Its one entry point writes no file: it reports that FBX output is not available here. */
#include <string.h>

int ExportFBX(void *models, int modelCount, const char *path, int binary, char *error)
{
    (void)models; (void)modelCount; (void)path; (void)binary;
    strcpy(error, "FBX export needs the FBX SDK, which is not available.");
    return 1;
}
