/*
 * Stand-in for the phone's coredll.dll: the calls that Platform and Common.Crypto make.
 * Mono loads it as libcoredll.so from beside the exe for DllImport("coredll.dll").
 * The Bluetooth hardware is the file bluetooth.state in the working directory, one line for each
 * Microsoft.WindowsMobile.Status.SystemProperty that is on; the audio gateway and the A2DP wave-out
 * device write it here. The CryptoAPI calls hand on to OpenSSL's libcrypto.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/md5.h>
#include <openssl/rand.h>
#include <openssl/rc2.h>

#define STATE_FILE "bluetooth.state"
#define HEADSET "BluetoothStateHandsFreeControl"
#define HEADSET_AUDIO "BluetoothStateHandsFreeAudio"
#define A2DP "BluetoothStateA2DPConnected"

/* Reads the state file into buf (empty when there is none). */
static size_t state_read(char *buf, size_t size)
{
    size_t n = 0;
    FILE *f = fopen(STATE_FILE, "r");
    if (f) {
        n = fread(buf, 1, size - 1, f);
        fclose(f);
    }
    buf[n] = 0;
    return n;
}

static int state_is_on(const char *name)
{
    char buf[4096];
    state_read(buf, sizeof buf);
    for (char *line = strtok(buf, "\r\n"); line; line = strtok(NULL, "\r\n"))
        if (strcmp(line, name) == 0)
            return 1;
    return 0;
}

/* Rewrites the state file with name on or off, keeping the other lines. */
static void state_set(const char *name, int on)
{
    char buf[4096];
    state_read(buf, sizeof buf);
    FILE *f = fopen(STATE_FILE ".tmp", "w");
    if (!f)
        return;
    for (char *line = strtok(buf, "\r\n"); line; line = strtok(NULL, "\r\n"))
        if (strcmp(line, name) != 0)
            fprintf(f, "%s\n", line);
    if (on)
        fprintf(f, "%s\n", name);
    fclose(f);
    rename(STATE_FILE ".tmp", STATE_FILE);
}

/* The audio gateway "BAG0:": each open handle is a slot. */
#define MAX_HANDLES 4096
static unsigned char gateway_open[MAX_HANDLES];
static intptr_t next_handle = 1;

static int gateway_valid(void *device)
{
    intptr_t h = (intptr_t)device;
    return h > 0 && h < MAX_HANDLES && gateway_open[h];
}

void *CreateFile(const char *name, unsigned access, unsigned share, int security,
                 unsigned disposition, unsigned flags, int template_file)
{
    if (strcmp(name, "BAG0:") != 0 || next_handle >= MAX_HANDLES)
        return (void *)(intptr_t)-1; /* INVALID_HANDLE_VALUE */
    gateway_open[next_handle] = 1;
    return (void *)next_handle++;
}

int CloseHandle(void *device)
{
    if (!gateway_valid(device))
        return 0;
    gateway_open[(intptr_t)device] = 0;
    return 1;
}

/* 1 opens the headset audio, only while a headset is connected; 2 closes it. */
int DeviceIoControl(void *device, unsigned selector)
{
    if (!gateway_valid(device))
        return 0;
    if (selector == 1 && state_is_on(HEADSET))
        state_set(HEADSET_AUDIO, 1);
    else if (selector == 2)
        state_set(HEADSET_AUDIO, 0);
    else
        return 0;
    return 1;
}

/* Two wave-out devices: the speaker and the A2DP output. */
static const char *const device_names[] = {"Audio Output", "Platform Advanced Audio Output"};
#define DEVICE_COUNT 2
#define A2DP_DEVICE 1
#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NOTSUPPORTED 8
#define WODM_OPEN_CLOSE_A2DP 517

int waveOutGetNumDevs(void)
{
    return DEVICE_COUNT;
}

/* Fills WAVEOUTCAPS: szPname, 32 UTF-16 characters from offset 8, and wChannels at offset 76. */
int waveOutGetDevCaps(unsigned device, unsigned char *caps, unsigned size)
{
    if (device >= DEVICE_COUNT)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, size);
    const char *name = device_names[device];
    for (size_t i = 0; name[i] && i < 31; i++)
        caps[8 + 2 * i] = (unsigned char)name[i];
    caps[76] = 2;
    return MMSYSERR_NOERROR;
}

/* Message 517 on the A2DP device: 1 connects A2DP, only while a headset is connected; 0 disconnects. */
int waveOutMessage(unsigned device, unsigned msg, unsigned param1, unsigned param2)
{
    if (device != A2DP_DEVICE || msg != WODM_OPEN_CLOSE_A2DP)
        return MMSYSERR_NOTSUPPORTED;
    if (param1 == 1 && !state_is_on(HEADSET))
        return MMSYSERR_ERROR;
    state_set(A2DP, param1 == 1);
    return MMSYSERR_NOERROR;
}

/* CryptoAPI: MD5 hashes, RC2 keys derived from them (CBC, zero IV, PKCS#5 padding), random bytes. */
#define CALG_MD5 0x8003
#define CALG_RC2 0x6602
#define RC2_BLOCK 8

static int provider;

int CryptAcquireContext(void **prov, const char *container, const char *name, unsigned type, unsigned flags)
{
    *prov = &provider;
    return 1;
}

int CryptReleaseContext(void *prov, unsigned flags)
{
    return prov == &provider;
}

int CryptCreateHash(void *prov, unsigned algid, void *key, unsigned flags, void **hash)
{
    if (algid != CALG_MD5)
        return 0;
    MD5_CTX *ctx = malloc(sizeof *ctx);
    MD5_Init(ctx);
    *hash = ctx;
    return 1;
}

int CryptHashData(void *hash, const unsigned char *data, unsigned len, unsigned flags)
{
    return MD5_Update(hash, data, len);
}

int CryptDestroyHash(void *hash)
{
    free(hash);
    return 1;
}

/* The base provider's default RC2 key: 40 bits of the digest and 11 bytes of zero salt. */
int CryptDeriveKey(void *prov, unsigned algid, void *hash, unsigned flags, void **key)
{
    if (algid != CALG_RC2)
        return 0;
    MD5_CTX ctx = *(MD5_CTX *)hash;
    unsigned char material[MD5_DIGEST_LENGTH] = {0};
    MD5_Final(material, &ctx);
    memset(material + 5, 0, sizeof material - 5);
    RC2_KEY *rc2 = malloc(sizeof *rc2);
    RC2_set_key(rc2, sizeof material, material, 40);
    *key = rc2;
    return 1;
}

int CryptDestroyKey(void *key)
{
    free(key);
    return 1;
}

/* Encrypts *len bytes in place; with no buffer, *len becomes the size needed. */
int CryptEncrypt(void *key, void *hash, int final, unsigned flags, unsigned char *data, unsigned *len,
                 unsigned buffer_len)
{
    unsigned plain = *len, padded = (plain / RC2_BLOCK + 1) * RC2_BLOCK;
    *len = padded;
    if (!data)
        return 1;
    if (buffer_len < padded)
        return 0;
    memset(data + plain, padded - plain, padded - plain);
    unsigned char iv[RC2_BLOCK] = {0};
    RC2_cbc_encrypt(data, data, padded, key, iv, RC2_ENCRYPT);
    return 1;
}

/* Decrypts *len bytes in place; *len becomes the plain length, and wrong padding fails. */
int CryptDecrypt(void *key, void *hash, int final, unsigned flags, unsigned char *data, unsigned *len)
{
    unsigned n = *len;
    if (n == 0 || n % RC2_BLOCK)
        return 0;
    unsigned char iv[RC2_BLOCK] = {0};
    RC2_cbc_encrypt(data, data, n, key, iv, RC2_DECRYPT);
    unsigned pad = data[n - 1];
    if (pad < 1 || pad > RC2_BLOCK)
        return 0;
    for (unsigned i = 1; i <= pad; i++)
        if (data[n - i] != pad)
            return 0;
    *len = n - pad;
    return 1;
}

int CryptGenRandom(void *prov, int len, unsigned char *buffer)
{
    return RAND_bytes(buffer, len) == 1;
}
