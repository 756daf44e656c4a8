/* Stand-in for OVbScript.dll: a VBScript engine is a host program that can't be had here, so a script
   handed to ExecuteVBScript is taken as run. */
int ExecuteVBScript(const void *vbsFileName)
{
    return 1;
}
