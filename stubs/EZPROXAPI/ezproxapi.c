/*
 * Stand-in for the Q3K reader's native library EZPROXAPI.dll, for machines without the device.
 * Not the device: only the calls that RWUtility makes, answered plainly.
 * - The card on the reader is the text file named by EZPROX_CARD: 64 lines of 32 hex digits,
 *   Mifare blocks 0 to 63. No such file means no card. Keys and authentication are not checked.
 * - The SAM answers each APDU with as many random bytes as it asks for (Le), then 90 00;
 *   with EZPROX_SAM_FAIL=n, the n-th APDU of the run gets no answer and the call fails.
 * - The LCD is standard output: each message, Big5 on the device, is printed as UTF-8.
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

#define BLOCKS 64

static int apdus = 0;

static int load_card(unsigned char card[BLOCKS][16])
{
	const char *path = getenv("EZPROX_CARD");
	FILE *f = path ? fopen(path, "r") : NULL;
	if (!f)
		return -1;
	int ok = 1;
	for (int b = 0; b < BLOCKS && ok; b++)
		for (int i = 0; i < 16 && ok; i++) {
			unsigned int v;
			ok = fscanf(f, "%2x", &v) == 1;
			card[b][i] = (unsigned char)v;
		}
	fclose(f);
	return ok ? 0 : -1;
}

static int save_card(unsigned char card[BLOCKS][16])
{
	FILE *f = fopen(getenv("EZPROX_CARD"), "w");
	if (!f)
		return -1;
	for (int b = 0; b < BLOCKS; b++) {
		for (int i = 0; i < 16; i++)
			fprintf(f, "%02X", card[b][i]);
		fputc('\n', f);
	}
	return fclose(f) == 0 ? 0 : -1;
}

int CAS_OpenUSB(int *hHandle)
{
	*hHandle = 1;
	return 0;
}

int CAS_CloseUSB(int hHandle)
{
	return 0;
}

int CAS_SetLED(int hHandle, unsigned char bIndex, unsigned char bOnOff)
{
	return 0;
}

int CAS_Display(int hHandle, unsigned char bFlag, unsigned char bX, unsigned char bY,
		unsigned char *baMsgBuf, int uiSLen)
{
	char out[1024];
	char *in = (char *)baMsgBuf, *o = out;
	size_t inLeft = (size_t)uiSLen, outLeft = sizeof(out) - 1;
	iconv_t cd = iconv_open("UTF-8", "BIG5");
	if (cd == (iconv_t)-1)
		return -1;
	iconv(cd, &in, &inLeft, &o, &outLeft);
	iconv_close(cd);
	*o = '\0';
	printf("[LCD] %s\n", out);
	fflush(stdout);
	return 0;
}

int CAS_ICCPowerOn(int hHandle, unsigned char bSocketID, unsigned char bVoltage, unsigned char bEMV,
		unsigned char bPTS, unsigned char bIFSD, unsigned char *baATR, int *uiRLen)
{
	baATR[0] = 0x3B;
	baATR[1] = 0x00;
	*uiRLen = 2;
	return 0;
}

int CAS_ICCSendAPDU(int hHandle, unsigned char bSocketID, unsigned char *baAPDU, int uiSLen,
		unsigned char *baRBuf, int *uiRLen)
{
	int le = 0;
	const char *fail = getenv("EZPROX_SAM_FAIL");
	if (fail && atoi(fail) == ++apdus)
		return -1;
	if (uiSLen == 5)
		le = baAPDU[4];
	else if (uiSLen == 5 + baAPDU[4] + 1)
		le = baAPDU[uiSLen - 1];
	if (getrandom(baRBuf, (size_t)le, 0) != le)
		return -1;
	baRBuf[le] = 0x90;
	baRBuf[le + 1] = 0x00;
	*uiRLen = le + 2;
	return 0;
}

int CAS_TypeA_ActiveIdle(int hHandle, unsigned char bBaudRate, unsigned char *baATQA,
		unsigned char *bSAK, unsigned char *bCSN_Length, unsigned char *baCSN)
{
	unsigned char card[BLOCKS][16];
	if (load_card(card) != 0)
		return -1;
	memcpy(baCSN, card[0], 4);
	*bCSN_Length = 4;
	*bSAK = card[0][5];
	memcpy(baATQA, &card[0][6], 2);
	return 0;
}

int CAS_MifareLoadKey(int hHandle, unsigned char *baKey)
{
	return 0;
}

int CAS_MifareAuth(int hHandle, unsigned char bKeyType, unsigned char bNBlock, unsigned char *baCSN)
{
	return 0;
}

int CAS_MifareReadBlock(int hHandle, unsigned char bNBlock, unsigned char *baData)
{
	unsigned char card[BLOCKS][16];
	if (bNBlock >= BLOCKS || load_card(card) != 0)
		return -1;
	memcpy(baData, card[bNBlock], 16);
	return 0;
}

int CAS_MifareWriteBlock(int hHandle, unsigned char bNBlock, unsigned char *baData)
{
	unsigned char card[BLOCKS][16];
	if (bNBlock >= BLOCKS || load_card(card) != 0)
		return -1;
	memcpy(card[bNBlock], baData, 16);
	return save_card(card);
}
