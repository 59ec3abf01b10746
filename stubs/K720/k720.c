/*
 * Stand-in for the K720 driver library of the K750 card dispenser, built as libK720.so when the
 * program is built outside Windows. Neither the device nor its driver can be had here: this file
 * holds one simulated machine in memory, with only the functions that K720Native declares.
 *
 * A magazine of 5 blank MIFARE S50 cards, a channel that holds one card at the reader or at the
 * mouth, a reject box, and a guest who takes a card from the mouth on the third position query
 * that finds it there, and who hands the last card taken back while the front is open (FC8).
 */
#include <stdint.h>
#include <string.h>

#define CARDS 5
#define SECTORS 16
#define BLOCKS 3
#define BLOCK_SIZE 16

#define OK 0
#define CARD_BOX_EMPTY 160
#define HAVE_NO_CARD 164
#define BAD_PARAMETER (-201)
#define WRONG_ADDRESS (-203)

typedef struct
{
    unsigned char uid[4];
    unsigned char data[SECTORS][BLOCKS][BLOCK_SIZE];
} card;

static card cards[CARDS];
static card *magazine[CARDS];
static card *reject_box[CARDS];
static card *guest[CARDS];
static int in_magazine = -1, in_reject_box, with_guest;

static card *channel;
static int at_mouth, mouth_queries, front_open;

static void setup(void)
{
    if (in_magazine >= 0)
        return;
    for (int i = 0; i < CARDS; i++)
    {
        unsigned char uid[4] = { 0x5A, 0x17, 0xC0, (unsigned char)(0x21 + i) };
        memcpy(cards[i].uid, uid, sizeof uid);
        magazine[i] = &cards[i];
    }
    in_magazine = CARDS;
}

static card *at_reader(void)
{
    setup();
    return channel != NULL && !at_mouth ? channel : NULL;
}

static int is_command(const char *command, int length, const char *name)
{
    return command != NULL && length == (int)strlen(name) && memcmp(command, name, length) == 0;
}

intptr_t K720_CommOpenWithBaud(const char *port, unsigned int baud)
{
    (void)baud;
    return port != NULL && port[0] != '\0' ? 1 : 0;
}

int K720_CommClose(intptr_t handle)
{
    (void)handle;
    return OK;
}

int K720_AutoTestMac(intptr_t handle, unsigned char mac, char *record)
{
    (void)handle; (void)record;
    return mac == 0 ? OK : WRONG_ADDRESS;
}

int K720_GetSysVersion(intptr_t handle, char *version)
{
    (void)handle;
    strcpy(version, "K720 stand-in 1.0");
    return OK;
}

int K720_GetVersion(intptr_t handle, unsigned char mac, unsigned char *version, char *record)
{
    (void)handle; (void)mac; (void)record;
    memcpy(version, "K750-SIM 1.0", 12);
    return OK;
}

int K720_CheckCardPosition(unsigned char *device, unsigned char *position, unsigned char *stock,
    unsigned char *rejected)
{
    setup();
    if (channel != NULL && at_mouth && ++mouth_queries == 3)
    {
        guest[with_guest++] = channel;
        channel = NULL;
    }
    if (channel == NULL && front_open && with_guest > 0)
    {
        channel = guest[--with_guest];
        at_mouth = 0;
    }

    *device = '0';
    *position = channel == NULL ? '3' : at_mouth ? '4' : '2';
    *stock = in_magazine == 0 ? '0' : in_magazine <= 2 ? '1' : '2';
    *rejected = '0';
    return OK;
}

int K720_SendCmd(intptr_t handle, unsigned char mac, const char *command, int length, char *record)
{
    (void)handle; (void)mac; (void)record;
    if (is_command(command, length, "FC8"))
        front_open = 1;
    else if (is_command(command, length, "BG") || is_command(command, length, "BF")
        || is_command(command, length, "RS"))
        front_open = 0;
    else
        return BAD_PARAMETER;
    return OK;
}

int K720_MoveCard(unsigned char command)
{
    setup();
    if (command == '0')
    {
        if (channel == NULL)
        {
            if (in_magazine == 0)
                return CARD_BOX_EMPTY;
            channel = magazine[--in_magazine];
        }
        at_mouth = 0;
        return OK;
    }
    if (command != '1' && command != '3' && command != '4')
        return BAD_PARAMETER;
    if (channel == NULL)
        return HAVE_NO_CARD;

    if (command == '1')
    {
        at_mouth = 1;
        mouth_queries = 0;
        return OK;
    }
    if (command == '3')
        reject_box[in_reject_box++] = channel;
    else
        magazine[in_magazine++] = channel;
    channel = NULL;
    return OK;
}

int K720_S50DetectCard(intptr_t handle, unsigned char mac, char *record)
{
    (void)handle; (void)mac; (void)record;
    return at_reader() != NULL ? OK : HAVE_NO_CARD;
}

int K720_S50GetCardID(intptr_t handle, unsigned char mac, unsigned char *uid, char *record)
{
    (void)handle; (void)mac; (void)record;
    card *c = at_reader();
    if (c == NULL)
        return HAVE_NO_CARD;
    memcpy(uid, c->uid, sizeof c->uid);
    return OK;
}

int K720_S50LoadSecKey(intptr_t handle, unsigned char mac, unsigned char sector, unsigned char key_type,
    const unsigned char *key, char *record)
{
    static const unsigned char factory[6] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
    (void)handle; (void)mac; (void)record;
    if (at_reader() == NULL)
        return HAVE_NO_CARD;
    if (sector >= SECTORS || (key_type != '0' && key_type != '1') || memcmp(key, factory, sizeof factory) != 0)
        return BAD_PARAMETER;
    return OK;
}

static int block_of(unsigned char sector, unsigned char block, unsigned char **stored)
{
    card *c = at_reader();
    if (c == NULL)
        return HAVE_NO_CARD;
    if (sector >= SECTORS || block >= BLOCKS)
        return BAD_PARAMETER;
    *stored = c->data[sector][block];
    return OK;
}

int K720_S50ReadBlock(intptr_t handle, unsigned char mac, unsigned char sector, unsigned char block,
    unsigned char *data, char *record)
{
    (void)handle; (void)mac; (void)record;
    unsigned char *stored;
    int code = block_of(sector, block, &stored);
    if (code == OK)
        memcpy(data, stored, BLOCK_SIZE);
    return code;
}

int K720_S50WriteBlock(intptr_t handle, unsigned char mac, unsigned char sector, unsigned char block,
    const unsigned char *data, char *record)
{
    (void)handle; (void)mac; (void)record;
    unsigned char *stored;
    int code = block_of(sector, block, &stored);
    if (code == OK)
        memcpy(stored, data, BLOCK_SIZE);
    return code;
}
