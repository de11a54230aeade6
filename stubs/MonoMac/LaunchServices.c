/*
 * Stand-in for the six macOS LaunchServices and CoreFoundation functions that the program's
 * LSSharedFileList.cs calls: the session's login items, kept in memory for as long as the
 * program runs. A URL is a C string holding a file path; a snapshot is a count followed by
 * that many item pointers. Nothing is ever freed, so CFRelease does nothing.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ITEMS 64

typedef struct { char *url; } Item;
typedef struct { intptr_t count; Item *items[MAX_ITEMS]; } List;

static List loginItems;

void *LSSharedFileListCreate(void *allocator, void *listType, void *options)
{
	return &loginItems;
}

void *LSSharedFileListInsertItemURL(List *list, void *after, void *name, void *icon, const char *url, void *set, void *clear)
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

void *LSSharedFileListCopySnapshot(List *list, unsigned *seed)
{
	List *snapshot = malloc(sizeof *snapshot);
	*snapshot = *list;
	*seed = 0;
	return snapshot;
}

unsigned LSSharedFileListItemResolve(Item *item, unsigned flags, const char **url, void *ref)
{
	*url = item->url;
	return 0;
}

unsigned LSSharedFileListItemRemove(List *list, Item *item)
{
	for (intptr_t i = 0; i < list->count; i++)
		if (list->items[i] == item) {
			memmove(&list->items[i], &list->items[i + 1], (list->count - i - 1) * sizeof item);
			list->count--;
			return 0;
		}
	return 1;
}

void CFRelease(void *handle)
{
}
