/* Stand-in for Windows' SetupAPI (setupapi.dll, host code this machine lacks): SetupCopyOEMInf, as 006 calls it (ANSI),
   stages a driver package's INF in the system's INF store. The store here is the folder that SYMEZA_DEVICES_DIR names
   (default: symeza-devices in the temp folder), where the INF is copied as oem<N>.inf, unless the same INF is there
   already. Answers FALSE when the INF can't be read or staged. The media, copy style and destination-name arguments
   play no part (006 passes none that it reads). Built by the build into libsetupapi.so, which Mono finds for
   "setupapi.dll" beside the program. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static char *read_file(const char *path, long *size)
{
	FILE *f = fopen(path, "rb");
	char *data;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	*size = ftell(f);
	rewind(f);
	data = malloc(*size + 1);
	if (data && fread(data, 1, *size, f) != (size_t)*size) {
		free(data);
		data = NULL;
	}
	fclose(f);
	return data;
}

int SetupCopyOEMInf(const char *source, const char *media_location, int media_type, int copy_style,
	char *destination, int destination_size, void *required_size, char *destination_component)
{
	const char *folder = getenv("SYMEZA_DEVICES_DIR");
	char default_folder[4096], path[sizeof default_folder + 32];
	long size, staged_size;
	char *inf, *staged;
	int n, done = 0;
	FILE *f;

	if (!folder || !*folder) {
		const char *temp = getenv("TMPDIR");
		snprintf(default_folder, sizeof default_folder, "%s/symeza-devices", temp && *temp ? temp : "/tmp");
		folder = default_folder;
	}
	mkdir(folder, 0777);
	if (!source || !(inf = read_file(source, &size)))
		return 0;
	for (n = 0; !done; n++) {
		snprintf(path, sizeof path, "%s/oem%d.inf", folder, n);
		staged = read_file(path, &staged_size);
		if (!staged) {
			f = fopen(path, "wb");
			done = f && fwrite(inf, 1, size, f) == (size_t)size ? 1 : -1;
			if (f && fclose(f) != 0)
				done = -1;
		} else {
			if (staged_size == size && memcmp(staged, inf, size) == 0)
				done = 1;
			free(staged);
		}
	}
	free(inf);
	return done == 1;
}
