/* Replacement for the native WildEngineDLL matcher, which can't be had: the entry points that WildEngine.cs calls. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* One dictionary entry: a line "score<TAB>text" of the .wild file (UTF-8). */
typedef struct
{
    int score;
    int order;
    int len;
    char *text;
} Entry;

typedef struct
{
    Entry *entries;
    int count;
} Engine;

/* A result set: the matching entries, by descending score. */
typedef struct
{
    Entry **matches;
    int count;
} Extraction;

static int compareEntries(const void *a, const void *b)
{
    const Entry *x = (const Entry *)a;
    const Entry *y = (const Entry *)b;
    if (x->score != y->score)
    {
        return x->score > y->score ? -1 : 1;
    }
    return x->order - y->order;
}

/* Whole-text match of a pattern in which byte 26 stands for any run of bytes, none included. */
static int wildMatch(const unsigned char *pattern, int sizePattern, const unsigned char *text, int sizeText)
{
    int p = 0, t = 0, starP = -1, starT = 0;
    while (t < sizeText)
    {
        if (p < sizePattern && pattern[p] == 26)
        {
            starP = p++;
            starT = t;
        }
        else if (p < sizePattern && pattern[p] == text[t])
        {
            p++;
            t++;
        }
        else if (starP >= 0)
        {
            p = starP + 1;
            t = ++starT;
        }
        else
        {
            return 0;
        }
    }
    while (p < sizePattern && pattern[p] == 26)
    {
        p++;
    }
    return p == sizePattern;
}

/* Reads a .wild dictionary; returns NULL when the file can't be read. */
void *WildThingInitialize(const char *fileName)
{
    FILE *file = fopen(fileName, "rb");
    if (file == NULL)
    {
        return NULL;
    }
    Engine *engine = calloc(1, sizeof(Engine));
    int capacity = 0;
    char *line = NULL;
    size_t lineCapacity = 0;
    ssize_t len;
    while ((len = getline(&line, &lineCapacity, file)) != -1)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
        {
            line[--len] = '\0';
        }
        char *tab = strchr(line, '\t');
        if (tab == NULL)
        {
            continue;
        }
        if (engine->count == capacity)
        {
            capacity = capacity ? capacity * 2 : 64;
            engine->entries = realloc(engine->entries, capacity * sizeof(Entry));
        }
        Entry *entry = &engine->entries[engine->count];
        entry->score = (int)strtol(line, NULL, 10);
        entry->order = engine->count++;
        entry->len = (int)(line + len - tab - 1);
        entry->text = malloc(entry->len + 1);
        memcpy(entry->text, tab + 1, entry->len + 1);
    }
    free(line);
    fclose(file);
    qsort(engine->entries, engine->count, sizeof(Entry), compareEntries);
    return engine;
}

int WildThingUnInitialize(void *handle)
{
    Engine *engine = (Engine *)handle;
    if (engine == NULL)
    {
        return 0;
    }
    for (int i = 0; i < engine->count; i++)
    {
        free(engine->entries[i].text);
    }
    free(engine->entries);
    free(engine);
    return 1;
}

/* Returns the entries matching the pattern within [iScoreMin, iScoreMax] (-1: no bound), by
   descending score, at most *cMaxMatches of them; their count is written back to *cMaxMatches.
   NULL when none matches. */
void *WildThingExtraction(const unsigned char *pbWild, unsigned int sizeWild, unsigned int *cMaxMatches, int iScoreMin, int iScoreMax, void *handle)
{
    Engine *engine = (Engine *)handle;
    unsigned int max = *cMaxMatches;
    *cMaxMatches = 0;
    if (engine == NULL || max == 0)
    {
        return NULL;
    }
    Extraction *extraction = calloc(1, sizeof(Extraction));
    extraction->matches = malloc(max * sizeof(Entry *));
    for (int i = 0; i < engine->count && (unsigned int)extraction->count < max; i++)
    {
        Entry *entry = &engine->entries[i];
        if ((iScoreMin != -1 && entry->score < iScoreMin) || (iScoreMax != -1 && entry->score > iScoreMax))
        {
            continue;
        }
        if (wildMatch(pbWild, (int)sizeWild, (const unsigned char *)entry->text, entry->len))
        {
            extraction->matches[extraction->count++] = entry;
        }
    }
    if (extraction->count == 0)
    {
        free(extraction->matches);
        free(extraction);
        return NULL;
    }
    *cMaxMatches = (unsigned int)extraction->count;
    return extraction;
}

void GetWildThingPhraseLengthAtIndex(void *phrases, int index, int *lenPhrase)
{
    *lenPhrase = ((Extraction *)phrases)->matches[index]->len;
}

/* Copies the phrase's bytes, unterminated, into bytePhrase. */
void GetWildThingPhraseAtIndex(void *phrases, int index, int *score, unsigned char *bytePhrase)
{
    Entry *entry = ((Extraction *)phrases)->matches[index];
    *score = entry->score;
    memcpy(bytePhrase, entry->text, entry->len);
}

void WildThingExtractionDelete(void *phrases)
{
    Extraction *extraction = (Extraction *)phrases;
    free(extraction->matches);
    free(extraction);
}
