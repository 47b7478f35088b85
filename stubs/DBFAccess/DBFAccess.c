/* Stand-in for the maker's native DBFAccess.dll (dBASE table access for the Excel add-in), built as
   libDBFAccess.so. Records and fields are read and written by shapelib; the .ndx index is a plain
   dBASE III index of one key field in key order. Text crosses to the caller as UTF-8 and is kept in
   the file in the ANSI code page, or in the OEM one when dbaInit is asked to translate ANSI to OEM. */
#include <shapefil.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_TABLES 64
#define ANSI_CODE_PAGE "CP1251"
#define OEM_CODE_PAGE "CP866"
#define PAGE 512

typedef struct
{
    DBFHandle dbf;
    char *path;
    int field;      /* next field for dbaNextField */
    int record;     /* current record, from 0; -1 for none */
    char **values;  /* the current record's texts, UTF-8 */
    char key[101];  /* key field of the opened index, "" for none */
} Table;

typedef struct
{
    int record;
    double number;
    const char *text;
} Key;

static Table tables[MAX_TABLES];
static SAHooks hooks;
static iconv_t toUtf8, fromUtf8;
static const char *openPath;
static int keyWidth;
static char empty[] = "";

/* shapelib asks for <name without extension>.dbf (or .cpg): the table itself is opened, whatever
   its name, and no .cpg is read */
static SAFile OpenHook(const char *name, const char *access)
{
    size_t length = strlen(name);
    if (length < 4 || strcasecmp(name + length - 4, ".dbf") != 0)
    {
        return NULL;
    }
    return (SAFile)fopen(openPath, access);
}

/* handles: how many tables may be open at once (fixed here); ansiToOem: the files hold OEM text */
short dbaInit(short handles, int ansiToOem)
{
    const char *codePage = ansiToOem ? OEM_CODE_PAGE : ANSI_CODE_PAGE;
    SASetupDefaultHooks(&hooks);
    hooks.FOpen = OpenHook;
    toUtf8 = iconv_open("UTF-8", codePage);
    fromUtf8 = iconv_open(codePage, "UTF-8");
    return toUtf8 == (iconv_t)-1 || fromUtf8 == (iconv_t)-1;
}

static DBFHandle OpenFile(const char *path, const char *access)
{
    openPath = path;
    return DBFOpenLL(path, access, &hooks);
}

/* a character the other coding lacks becomes '?' */
static char *Convert(iconv_t cd, const char *text, size_t length, int isUtf8)
{
    size_t left = length * 4;
    char *result = malloc(left + 1), *out = result, *in = (char *)text;
    iconv(cd, NULL, NULL, NULL, NULL);
    while (length > 0 && iconv(cd, &in, &length, &out, &left) == (size_t)-1)
    {
        *out++ = '?';
        left--;
        do
        {
            in++;
            length--;
        } while (isUtf8 && length > 0 && (*in & 0xC0) == 0x80);
    }
    *out = 0;
    return result;
}

static Table *Get(short handle)
{
    return handle >= 0 && handle < MAX_TABLES && tables[handle].dbf != NULL ? &tables[handle] : NULL;
}

static char *IndexPath(const char *table)
{
    char *path = malloc(strlen(table) + 5);
    char *dot, *slash;
    strcpy(path, table);
    dot = strrchr(path, '.');
    slash = strrchr(path, '/');
    strcpy(dot != NULL && (slash == NULL || dot > slash) ? dot : path + strlen(path), ".ndx");
    return path;
}

/* mode 3: read-only; else read-write */
short dbaOpen(const char *name, short *handle, short mode)
{
    int i;
    DBFHandle dbf;
    for (i = 0; i < MAX_TABLES && tables[i].dbf != NULL; i++)
        ;
    if (i == MAX_TABLES || (dbf = OpenFile(name, mode == 3 ? "rb" : "rb+")) == NULL)
    {
        return 1;
    }
    memset(&tables[i], 0, sizeof(Table));
    tables[i].dbf = dbf;
    tables[i].path = strdup(name);
    tables[i].record = -1;
    tables[i].values = calloc(DBFGetFieldCount(dbf) + 1, sizeof(char *));
    *handle = (short)i;
    return 0;
}

short dbaClose(short handle)
{
    Table *table = Get(handle);
    int i;
    if (table == NULL)
    {
        return 1;
    }
    for (i = 0; i < DBFGetFieldCount(table->dbf); i++)
    {
        free(table->values[i]);
    }
    free(table->values);
    free(table->path);
    DBFClose(table->dbf);
    memset(table, 0, sizeof(Table));
    return 0;
}

static unsigned char NextField(short handle, char *name, short *width, int first)
{
    Table *table = Get(handle);
    int fieldWidth, decimals;
    if (table == NULL)
    {
        return 0;
    }
    if (first)
    {
        table->field = 0;
    }
    if (table->field >= DBFGetFieldCount(table->dbf))
    {
        return 0;
    }
    DBFGetFieldInfo(table->dbf, table->field++, name, &fieldWidth, &decimals);
    *width = (short)fieldWidth;
    return 1;
}

unsigned char dbaFirstField(short handle, char *name, short *width)
{
    return NextField(handle, name, width, 1);
}

unsigned char dbaNextField(short handle, char *name, short *width)
{
    return NextField(handle, name, width, 0);
}

short dbaSize(short handle, int64_t *records)
{
    Table *table = Get(handle);
    if (table == NULL)
    {
        return 1;
    }
    *records = DBFGetRecordCount(table->dbf);
    return 0;
}

/* recNo from 1; a deleted record is not read */
short dbaReadRec(short handle, int64_t recNo)
{
    Table *table = Get(handle);
    int i;
    if (table == NULL || recNo < 1 || recNo > DBFGetRecordCount(table->dbf) ||
        DBFIsRecordDeleted(table->dbf, (int)recNo - 1))
    {
        return 1;
    }
    table->record = (int)recNo - 1;
    for (i = 0; i < DBFGetFieldCount(table->dbf); i++)
    {
        /* trailing blanks are padding; numbers and dates are also padded in front */
        const char *raw = DBFReadStringAttribute(table->dbf, table->record, i);
        size_t length = strlen(raw);
        while (length > 0 && raw[length - 1] == ' ')
        {
            length--;
        }
        while (DBFGetNativeFieldType(table->dbf, i) != 'C' && length > 0 && *raw == ' ')
        {
            raw++;
            length--;
        }
        free(table->values[i]);
        table->values[i] = Convert(toUtf8, raw, length, 0);
    }
    return 0;
}

/* the current record's field texts, valid until the next read or close */
short dbaGetFieldPtrs(short handle, char **fields, int count)
{
    Table *table = Get(handle);
    int i;
    if (table == NULL || table->record < 0)
    {
        return 1;
    }
    for (i = 0; i < count && i < DBFGetFieldCount(table->dbf); i++)
    {
        fields[i] = table->values[i] != NULL ? table->values[i] : empty;
    }
    return 0;
}

/* empties the table, keeping its fields */
short dbaZap(short handle)
{
    Table *table = Get(handle);
    unsigned char zero[4] = { 0, 0, 0, 0 }, end = 0x1A;
    FILE *file;
    int headerLength, done;
    if (table == NULL)
    {
        return 1;
    }
    headerLength = table->dbf->nHeaderLength;
    DBFClose(table->dbf);
    table->record = -1;
    file = fopen(table->path, "rb+");
    done = file != NULL && fseek(file, 4, SEEK_SET) == 0 && fwrite(zero, 1, 4, file) == 4 &&
           fflush(file) == 0 && ftruncate(fileno(file), headerLength) == 0 &&
           fseek(file, headerLength, SEEK_SET) == 0 && fwrite(&end, 1, 1, file) == 1;
    if (file != NULL)
    {
        fclose(file);
    }
    table->dbf = OpenFile(table->path, "rb+");
    return !done || table->dbf == NULL;
}

/* a blank record at the end becomes the current one */
short dbaAppendRec(short handle)
{
    Table *table = Get(handle);
    int record;
    if (table == NULL)
    {
        return 1;
    }
    record = DBFGetRecordCount(table->dbf);
    if (!DBFWriteAttributeDirectly(table->dbf, record, 0, empty))
    {
        return 1;
    }
    table->record = record;
    return 0;
}

/* sets a field of the current record; numbers stand right-aligned, other values left-aligned */
short dbaFldNameSetData(short handle, const char *fieldName, const char *data)
{
    Table *table = Get(handle);
    int field, width, decimals, done;
    char type, *text, *cell;
    size_t length;
    if (table == NULL || table->record < 0 || (field = DBFGetFieldIndex(table->dbf, fieldName)) < 0)
    {
        return 1;
    }
    type = DBFGetNativeFieldType(table->dbf, field);
    DBFGetFieldInfo(table->dbf, field, NULL, &width, &decimals);
    text = Convert(fromUtf8, data, strlen(data), 1);
    length = strlen(text) < (size_t)width ? strlen(text) : (size_t)width;
    cell = malloc(width + 1);
    if (type == 'N' || type == 'F')
    {
        memset(cell, ' ', width - length);
        memcpy(cell + width - length, text, length);
        cell[width] = 0;
    }
    else
    {
        memcpy(cell, text, length);
        cell[length] = 0;
    }
    done = DBFWriteAttributeDirectly(table->dbf, table->record, field, cell);
    free(cell);
    free(text);
    return !done;
}

/* reads the key field from the table's .ndx (the key expression at byte 24 of its header) */
short _dbaOpenIndex(short handle, short mode)
{
    Table *table = Get(handle);
    unsigned char header[PAGE];
    char *path;
    FILE *file;
    size_t length, got = 0;
    if (table == NULL)
    {
        return 1;
    }
    path = IndexPath(table->path);
    file = fopen(path, "rb");
    free(path);
    if (file != NULL)
    {
        got = fread(header, 1, PAGE, file);
        fclose(file);
    }
    if (got != PAGE)
    {
        return 1;
    }
    memcpy(table->key, header + 24, 100);
    table->key[100] = 0;
    for (length = strlen(table->key); length > 0 && table->key[length - 1] == ' '; length--)
    {
        table->key[length - 1] = 0;
    }
    return table->key[0] == 0;
}

short dbaGetKeyField(short handle, char **keyField)
{
    Table *table = Get(handle);
    if (table == NULL || table->key[0] == 0)
    {
        return 1;
    }
    *keyField = table->key;
    return 0;
}

static int CompareText(const void *a, const void *b)
{
    int result = memcmp(((const Key *)a)->text, ((const Key *)b)->text, keyWidth);
    return result != 0 ? result : ((const Key *)a)->record - ((const Key *)b)->record;
}

static int CompareNumber(const void *a, const void *b)
{
    double x = ((const Key *)a)->number, y = ((const Key *)b)->number;
    return x < y ? -1 : x > y ? 1 : ((const Key *)a)->record - ((const Key *)b)->record;
}

static void Put(unsigned char *to, uint32_t value, int bytes)
{
    int i;
    for (i = 0; i < bytes; i++)
    {
        to[i] = (unsigned char)(value >> (8 * i));
    }
}

static void PutKey(unsigned char *to, const Key *key, int numeric)
{
    if (numeric)
    {
        memcpy(to, &key->number, 8);
    }
    else
    {
        memcpy(to, key->text, keyWidth);
    }
}

/* writes <name>.ndx: page 0 the header, then leaf pages of (0, record, key) entries in key order,
   then upper levels with an entry per child keyed by its last key and a last pointer, up to the root */
short dbaReindex(const char *name, const char *keyField, short mode)
{
    DBFHandle dbf = OpenFile(name, "rb");
    unsigned char page[PAGE];
    int field, width, decimals, numeric, count, n = 0, i, j, keyLength, entry, perPage;
    int pageNo = 1, levelStart = 1, levelCount = 0, *last;
    char *texts, *path;
    Key *keys;
    FILE *file;
    if (dbf == NULL)
    {
        return 1;
    }
    if ((field = DBFGetFieldIndex(dbf, keyField)) < 0)
    {
        DBFClose(dbf);
        return 1;
    }
    DBFGetFieldInfo(dbf, field, NULL, &width, &decimals);
    numeric = DBFGetNativeFieldType(dbf, field) == 'N' || DBFGetNativeFieldType(dbf, field) == 'F';
    count = DBFGetRecordCount(dbf);
    keys = malloc((count + 1) * sizeof(Key));
    texts = malloc((size_t)(count + 1) * width);
    for (i = 0; i < count; i++)
    {
        const char *raw;
        if (DBFIsRecordDeleted(dbf, i))
        {
            continue;
        }
        raw = DBFReadStringAttribute(dbf, i, field);
        memset(texts + (size_t)n * width, ' ', width);
        memcpy(texts + (size_t)n * width, raw, strlen(raw) < (size_t)width ? strlen(raw) : (size_t)width);
        keys[n].text = texts + (size_t)n * width;
        keys[n].number = atof(raw);
        keys[n].record = i + 1;
        n++;
    }
    DBFClose(dbf);
    keyWidth = width;
    qsort(keys, n, sizeof(Key), numeric ? CompareNumber : CompareText);

    keyLength = numeric ? 8 : width;
    entry = (keyLength + 8 + 3) / 4 * 4;
    perPage = (PAGE - 8) / entry;
    last = malloc((n / perPage + 2) * sizeof(int));
    path = IndexPath(name);
    file = fopen(path, "wb");
    free(path);
    if (file == NULL)
    {
        free(keys);
        free(texts);
        free(last);
        return 1;
    }
    memset(page, 0, PAGE);
    fwrite(page, 1, PAGE, file);
    for (i = 0; i == 0 || i < n; i += perPage, pageNo++)
    {
        int inPage = n - i < perPage ? n - i : perPage;
        memset(page, 0, PAGE);
        Put(page, inPage, 4);
        for (j = 0; j < inPage; j++)
        {
            Put(page + 4 + j * entry + 4, keys[i + j].record, 4);
            PutKey(page + 4 + j * entry + 8, &keys[i + j], numeric);
        }
        last[levelCount++] = i + inPage - 1;
        fwrite(page, 1, PAGE, file);
    }
    while (levelCount > 1)
    {
        int children = levelCount, first = levelStart, c;
        levelStart = pageNo;
        levelCount = 0;
        for (c = 0; c < children; c += perPage + 1, pageNo++)
        {
            int inPage = children - c < perPage + 1 ? children - c : perPage + 1;
            memset(page, 0, PAGE);
            Put(page, inPage - 1, 4);
            for (j = 0; j < inPage; j++)
            {
                Put(page + 4 + j * entry, first + c + j, 4);
                if (j < inPage - 1)
                {
                    PutKey(page + 4 + j * entry + 8, &keys[last[c + j]], numeric);
                }
            }
            last[levelCount++] = last[c + inPage - 1];
            fwrite(page, 1, PAGE, file);
        }
    }
    memset(page, 0, PAGE);
    Put(page, pageNo - 1, 4);
    Put(page + 4, pageNo, 4);
    Put(page + 12, keyLength, 2);
    Put(page + 14, perPage, 2);
    Put(page + 16, numeric, 2);
    Put(page + 18, entry, 2);
    strncpy((char *)page + 24, keyField, 100);
    fseek(file, 0, SEEK_SET);
    fwrite(page, 1, PAGE, file);
    free(keys);
    free(texts);
    free(last);
    return fclose(file) != 0;
}
