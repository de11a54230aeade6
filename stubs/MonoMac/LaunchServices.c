/*
 * Stand-in for the six macOS LaunchServices and CoreFoundation functions that the program's
 * LSSharedFileList.cs calls: the session's login items. Like the system's list, it outlives the
 * program: it is kept in one plain file, a path a line, in the config folder that holds the user
 * defaults ($XDG_CONFIG_HOME, else ~/.config), read at first use and written on each insert and
 * remove. A URL is a C string holding a file path; a snapshot is a count followed by that many
 * item pointers. An item resolves only while its file exists. Nothing is ever freed, so CFRelease
 * does nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_ITEMS 64

typedef struct { char *url; } Item;
typedef struct { intptr_t count; Item *items[MAX_ITEMS]; } List;

static List loginItems;
static int loaded;

static FILE *OpenLoginItemsFile(const char *mode)
{
	char folder[4096], path[4200];
	const char *config = getenv("XDG_CONFIG_HOME");
	if (config != NULL && config[0] == '/')
		snprintf(folder, sizeof folder, "%s", config);
	else
		snprintf(folder, sizeof folder, "%s/.config", getenv("HOME") ? getenv("HOME") : "");
	mkdir(folder, 0700);
	snprintf(path, sizeof path, "%s/loginitems.txt", folder);
	return fopen(path, mode);
}

static Item *AddItem(List *list, const char *url)
{
	for (intptr_t i = 0; i < list->count; i++)
		if (strcmp(list->items[i]->url, url) == 0)
			return list->items[i];
	if (list->count == MAX_ITEMS)
		return NULL;
	Item *item = malloc(sizeof *item);
	item->url = strdup(url);
	list->items[list->count++] = item;
	return item;
}

static void SaveLoginItems(List *list)
{
	FILE *file = OpenLoginItemsFile("w");
	if (file == NULL)
		return;
	for (intptr_t i = 0; i < list->count; i++)
		fprintf(file, "%s\n", list->items[i]->url);
	fclose(file);
}

void *LSSharedFileListCreate(void *allocator, void *listType, void *options)
{
	if (!loaded) {
		char line[4096];
		FILE *file = OpenLoginItemsFile("r");
		loaded = 1;
		while (file != NULL && fgets(line, sizeof line, file) != NULL) {
			line[strcspn(line, "\n")] = '\0';
			if (line[0] != '\0')
				AddItem(&loginItems, line);
		}
		if (file != NULL)
			fclose(file);
	}
	return &loginItems;
}

void *LSSharedFileListInsertItemURL(List *list, void *after, void *name, void *icon, const char *url, void *set, void *clear)
{
	Item *item = AddItem(list, url);
	SaveLoginItems(list);
	return item;
}

void *LSSharedFileListCopySnapshot(List *list, unsigned *seed)
{
	List *snapshot = malloc(sizeof *snapshot);
	*snapshot = *list;
	*seed = 0;
	return snapshot;
}

unsigned LSSharedFileListItemResolve(Item *item, unsigned flags, const char **url, void *ref)
{
	struct stat info;
	if (stat(item->url, &info) != 0)
		return (unsigned)-43; /* fnfErr: the item's file is missing, and *url is not set */
	*url = item->url;
	return 0;
}

unsigned LSSharedFileListItemRemove(List *list, Item *item)
{
	for (intptr_t i = 0; i < list->count; i++)
		if (list->items[i] == item) {
			memmove(&list->items[i], &list->items[i + 1], (list->count - i - 1) * sizeof item);
			list->count--;
			SaveLoginItems(list);
			return 0;
		}
	return 1;
}

void CFRelease(void *handle)
{
}
