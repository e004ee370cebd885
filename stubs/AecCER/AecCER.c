/* Stand-in for AecCER.dll, the host's native error-reporting library, which can't be had here.
   Main hands it the program's instance and name; this stand-in keeps nothing. */
void cerSetHostApplicationInformation(void *hInstance, const void *pszProgramName)
{
}
