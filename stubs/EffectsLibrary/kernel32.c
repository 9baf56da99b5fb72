/* Stand-in for the part of Windows' kernel32 that FXNode (014) imports, LoadLibrary and GetProcAddress, over
   dlopen and dlsym; SymeZa.Transduction.dll.config maps FXNode's kernel32 imports to it (libkernel32.so beside the
   assembly). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

/* A bare file name is looked for first in this library's folder, where the build puts the program's libraries (as
   Windows looks beside the program), then where dlopen looks. NULL when it can't be loaded. */
void *LoadLibrary( const char *fileName )
{
	Dl_info self;
	char path[4096];
	const char *slash;
	void *module;

	if ( strchr( fileName, '/' ) == NULL && dladdr( (void *)LoadLibrary, &self ) && ( slash = strrchr( self.dli_fname, '/' ) ) != NULL )
	{
		snprintf( path, sizeof path, "%.*s/%s", (int)( slash - self.dli_fname ), self.dli_fname, fileName );
		if ( ( module = dlopen( path, RTLD_NOW ) ) != NULL )		return module;
	}
	return dlopen( fileName, RTLD_NOW );
}

void *GetProcAddress( void *module, const char *procName )
{
	return dlsym( module, procName );
}
