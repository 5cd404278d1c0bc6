/* Stand-in for proRFL.dll, the V9 card issuer's library (a USB device), built as libproRFL.so.
   The issuer's state is the file proRFL.txt in the working folder: line 1 "<M1|T57> <issuer
   brand, 2 hex>"; line 2, only while a card lies on it, "<encrypted-for brand, 2 hex, 00 none>
   <agency, 2 hex> <hotel sign, 4 hex>". No file: the issuer is not plugged in. */
#include <stdio.h>
#include <string.h>

static char kind[4];
static unsigned int brand, enc, agency, hotel;
static int has_card;

static int load(void)
{
    FILE *f = fopen("proRFL.txt", "r");
    if (f == NULL)
        return -1;
    int n = fscanf(f, "%3s %x", kind, &brand);
    has_card = fscanf(f, "%x %x %x", &enc, &agency, &hotel) == 3;
    fclose(f);
    return n == 2 ? 0 : -1;
}

static void save(void)
{
    FILE *f = fopen("proRFL.txt", "w");
    fprintf(f, "%s %02X\n", kind, brand);
    if (has_card)
        fprintf(f, "%02X %02X %04X\n", enc, agency, hotel);
    fclose(f);
}

int GetDLLVersion(char *result)
{
    strcpy(result, "proRFL stand-in 1.0");
    return 0;
}

int initializeUSB(int usb_type)
{
    return load();
}

int Buzzer(int usb_type, int time)
{
    return 0;
}

/* 552101 0000 <brand> 26 zeros <issuer code> 000000: 48 characters. */
int IniCard(int usb_type, int flag, char *result)
{
    result[0] = 0;
    if (load() != 0)
        return -1;
    sprintf(result, "5521010000%02X%026d%s000000", brand, 0, strcmp(kind, "M1") == 0 ? "4D39" : "726F");
    return 0;
}

/* 551501 <enc> <agency> <hotel sign> 18 zeros: 32 characters; "" without a card. */
int ReadCard(int usb_type, char *result)
{
    result[0] = 0;
    if (load() != 0)
        return -1;
    if (has_card)
        sprintf(result, "551501%02X%02X%04X%018d", enc, agency, hotel, 0);
    return 0;
}

static int encrypt(const char *card_kind, int brand_id)
{
    if (load() != 0 || strcmp(kind, card_kind) != 0 || !has_card || enc != 0)
        return -1;
    enc = brand_id;
    save();
    return 0;
}

static int decrypt(const char *card_kind, int brand_id)
{
    if (load() != 0 || strcmp(kind, card_kind) != 0 || !has_card || enc == 0 || enc != (unsigned int)brand_id)
        return -1;
    enc = 0;
    save();
    return 0;
}

int M1Encrypt(int usb_type, int brand_id)
{
    return encrypt("M1", brand_id);
}

int M1Decrypt(int usb_type, int brand_id)
{
    return decrypt("M1", brand_id);
}

int T57Encrypt(int usb_type, int brand_id)
{
    return encrypt("T57", brand_id);
}

int T57Decrypt(int usb_type, int brand_id)
{
    return decrypt("T57", brand_id);
}
