/*
 * FlashMagicARMCAN.c - a stand-in for the native programming library FlashMagicARMCAN.dll and for the
 * device behind it. Neither the library nor the hardware is available here, so this file simulates
 * one LPC1785 sitting in its CAN bootloader. The build compiles it with gcc into
 * libFlashMagicARMCAN.so, which Mono loads for [DllImport("FlashMagicARMCAN.dll")].
 *
 * Every _fm_* entry point that FlashMagic.cs imports is here, cdecl, with the same arguments. Each
 * answers with a pointer to one RESULTS block laid out as the C# struct: a 4-byte code, 128 data
 * bytes and 400 characters, packed. The codes match the C# enum Errors.
 *
 * The simulated device, all held in this process:
 * - its bootloader answers on PCAN at 100 kbaud, with a 12 MHz oscillator, as node 0x7D; Connect
 *   fails unless the options match. The environment setting SIM_NODE_ID (e.g. 0x7C) gives the
 *   device another node id. A failed Connect leaves the link as it was, so the caller disconnects.
 * - flash: 256 KB at address 0, erased to 0xFF, in 22 sectors (16 of 4 KB, then 6 of 32 KB) and in
 *   1024 pages of 256 bytes. Programming clears bits only, as flash does.
 * - EEPROM: 4032 bytes in 63 pages of 64 bytes.
 * - bootloader: 8 KB, replaced by UpdateBootloader; its first two bytes hold its version.
 * - int[] arguments hold one flag or value per item: 22 for Erase (sectors), 1024 for ErasePages,
 *   63 for EraseEEPROMPages and the EEPROM security bits, 1 security byte (the code read
 *   protection level) and 3 additional security bytes.
 * - ReadCRC and ReadMISR take a sector number, or 255 (EraseTypes.DEVICE) for the whole flash.
 *   The CRC is CRC-32 over the bytes; the MISR is the 128-bit flash signature over 16-byte words.
 * - the raw serial link is a loopback: what RawTransmit sends, RawReceive gets back.
 * - with the debug mode on, every call that returns a results block is logged to the given file.
 * End addresses are inclusive. JIT modules and production tasks are not simulated.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FM_OK 0
#define FM_OK_BLANK 1
#define FM_OK_NOTBLANK 2
#define ERROR_GENERIC 100
#define ERROR_NOT_CONNECTED 101
#define ERROR_NO_RESPONSE 102
#define ERROR_INVALID_PARAMETER 103
#define ERROR_FILE 104
#define ERROR_HEX_FORMAT 105
#define ERROR_HEX_CHECKSUM 106
#define ERROR_ADDRESS_RANGE 107
#define ERROR_VERIFY 108
#define ERROR_CANCELLED 109
#define ERROR_PASSWORD 110
#define ERROR_PROTECTED 111

/* OperationStatus */
#define ERASING 0
#define PROGRAMMING 1
#define VERIFYING 2
#define READING 3

#define DEVICE_LPC1785 1
#define CAN_PCAN 1
#define ERASE_BLOCKS 0
#define ERASE_DEVICE 255
#define DEBUG_ENABLE 1

#define PART_ID 0x281D3F47u
#define DEFAULT_NODE_ID 0x7D
#define BAUDRATE 100
#define OSCILLATOR 12.0

#define FLASH_SIZE 0x40000u
#define SECTORS 22
#define PAGE_SIZE 256u
#define PAGES (FLASH_SIZE / PAGE_SIZE)
#define EEPROM_PAGE_SIZE 64u
#define EEPROM_PAGES 63
#define EEPROM_SIZE (EEPROM_PAGE_SIZE * EEPROM_PAGES)
#define BOOT_SIZE 0x2000u
#define SECURITY_BYTES 1
#define ADDL_SECURITY_BYTES 3
#define CHUNK 4096u
#define RAW_BUFFER 4096u
#define DEFAULT_SHORT_TIMEOUT 1000u
#define DEFAULT_LONG_TIMEOUT 10000u

#pragma pack(push, 1)
typedef struct
{
    int32_t result;
    uint8_t data[128];
    char details[400];
} RESULTS;
#pragma pack(pop)

/* The C# struct CANOptions, sequential with natural alignment. */
typedef struct
{
    int32_t interfacetype;
    int32_t highspeed;
    uint32_t flashbank;
    int32_t baudrate;
    int32_t sdotimeout;
    double osc;
    int32_t selecteddevice;
    int32_t nodeid;
} CANOPTIONS;

typedef int (*PROGRESSFUNC)(int status, uint32_t value, uint32_t value2, void *callbackparam);

static RESULTS results;
static const char *call;
static FILE *debugfile;

static struct
{
    int powered, connected, in_bootloader, raw_connected;
    uint32_t flashbank, run_address;
    uint8_t flash[FLASH_SIZE], eeprom[EEPROM_SIZE], boot[BOOT_SIZE];
    uint8_t security[SECURITY_BYTES], addl_security[ADDL_SECURITY_BYTES], eeprom_security[EEPROM_PAGES];
    uint32_t boot_vector, configuration, serial[4];
    uint8_t status_byte, clocks_bit, configuration_protected, softice;
    uint8_t password[32];
    int password_length;
    uint32_t short_timeout, long_timeout, autobaud_read_timeout, autobaud_write_timeout;
    int autobaud_retries;
    uint8_t raw[RAW_BUFFER];
    uint32_t raw_count;
} dev;

/* Scratch images of a hex file and the bytes it holds. */
static uint8_t image[FLASH_SIZE], present[FLASH_SIZE];

static void power_on(void)
{
    static const uint32_t serial[4] = { 0x17850001u, 0x0A1B2C3Du, 0x00C0FFEEu, 0x20261213u };

    if (dev.powered)
        return;
    dev.powered = 1;
    memcpy(dev.serial, serial, sizeof serial);
    memset(dev.flash, 0xFF, sizeof dev.flash);
    memset(dev.eeprom, 0xFF, sizeof dev.eeprom);
    memset(dev.boot, 0xFF, sizeof dev.boot);
    dev.boot[0] = 1;
    dev.boot[1] = 0;
    dev.boot_vector = 0xFFFF;
    dev.status_byte = 0xFF;
    dev.configuration = 0xFFFFFFFFu;
    dev.in_bootloader = 1;
    dev.short_timeout = DEFAULT_SHORT_TIMEOUT;
    dev.long_timeout = DEFAULT_LONG_TIMEOUT;
}

/* Starts a call: clears the results block and names the call for the debug log. */
static void begin(const char *name)
{
    power_on();
    memset(&results, 0, sizeof results);
    call = name;
}

static RESULTS *reply(int code, const char *format, ...)
{
    va_list args;

    va_start(args, format);
    vsnprintf(results.details, sizeof results.details, format, args);
    va_end(args);
    results.result = code;
    if (debugfile)
    {
        fprintf(debugfile, "%s: %d %s\n", call, code, results.details);
        fflush(debugfile);
    }
    return &results;
}

#define NEED_DEVICE() if (!dev.connected) return reply(ERROR_NOT_CONNECTED, "The device is not connected")
#define NEED_RAW() if (!dev.raw_connected) return reply(ERROR_NOT_CONNECTED, "The raw link is not connected")

static void put_be(uint32_t value, int bytes)
{
    for (int i = 0; i < bytes; i++)
        results.data[i] = (uint8_t)(value >> (8 * (bytes - 1 - i)));
}

/* Reports progress; returns 0 when the caller asks to stop. */
static int report(PROGRESSFUNC progress, void *param, int status, uint32_t value, uint32_t value2)
{
    return progress == NULL || progress(status, value, value2, param) != 0;
}

#define CANCELLED() reply(ERROR_CANCELLED, "Cancelled by the caller")

static int check_range(uint32_t start, uint32_t end, uint32_t size)
{
    return start <= end && end < size;
}

static uint32_t sector_start(int sector)
{
    return sector < 16 ? (uint32_t)sector * 0x1000u : 0x10000u + (uint32_t)(sector - 16) * 0x8000u;
}

static uint32_t crc32(const uint8_t *bytes, uint32_t length)
{
    uint32_t crc = 0xFFFFFFFFu;

    for (uint32_t i = 0; i < length; i++)
    {
        crc ^= bytes[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
    }
    return ~crc;
}

/* Finds the flash range of a block selector: a sector, or the whole device. */
static int block_range(uint32_t block, uint32_t *start, uint32_t *length)
{
    if (block == ERASE_DEVICE)
    {
        *start = 0;
        *length = FLASH_SIZE;
        return 1;
    }
    if (block >= SECTORS)
        return 0;
    *start = sector_start((int)block);
    *length = sector_start((int)block + 1) - *start;
    return 1;
}

static int hex_value(const char *text, int digits)
{
    int value = 0;

    for (int i = 0; i < digits; i++)
    {
        char c = text[i];
        int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
        if (digit < 0)
            return -1;
        value = value * 16 + digit;
    }
    return value;
}

/*
 * Reads the Intel HEX file at path into image[0..size-1] and marks the bytes that it holds in
 * present[]. Bytes that it does not hold are set to blank. Returns FM_OK, or an error code with its
 * text in the results block.
 */
static int read_hex(const char *path, uint32_t size, uint8_t blank)
{
    char line[600];
    uint8_t record[sizeof line / 2];
    uint32_t base = 0;
    int number = 0, ended = 0;
    FILE *file = path != NULL ? fopen(path, "r") : NULL;

    if (file == NULL)
        return reply(ERROR_FILE, "Cannot open the file %s", path != NULL ? path : "(none)")->result;
    memset(image, blank, size);
    memset(present, 0, size);
    while (!ended && fgets(line, sizeof line, file) != NULL)
    {
        size_t length = strcspn(line, "\r\n");
        int count = 0, sum = 0;

        number++;
        if (length == 0)
            continue;
        if (line[0] != ':' || length < 11 || length % 2 == 0)
            break;
        for (size_t i = 1; i < length; i += 2)
        {
            int value = hex_value(line + i, 2);
            if (value < 0)
            {
                count = -1;
                break;
            }
            record[count++] = (uint8_t)value;
            sum += value;
        }
        if (count < 0 || count != record[0] + 5)
            break;
        if ((sum & 0xFF) != 0)
        {
            fclose(file);
            return reply(ERROR_HEX_CHECKSUM, "Bad record checksum in line %d of %s", number, path)->result;
        }
        uint32_t address = ((uint32_t)record[1] << 8) | record[2];
        switch (record[3])
        {
        case 0:
            for (int i = 0; i < record[0]; i++)
            {
                uint32_t at = base + address + (uint32_t)i;
                if (at >= size)
                {
                    fclose(file);
                    return reply(ERROR_ADDRESS_RANGE, "Address 0x%08X in line %d of %s is outside the memory", at, number, path)->result;
                }
                image[at] = record[4 + i];
                present[at] = 1;
            }
            break;
        case 1:
            ended = 1;
            break;
        case 2:
            base = (((uint32_t)record[4] << 8) | record[5]) << 4;
            break;
        case 4:
            base = (((uint32_t)record[4] << 8) | record[5]) << 16;
            break;
        case 3:
        case 5:
            break;
        default:
            count = -1;
            break;
        }
        if (count < 0)
            break;
    }
    fclose(file);
    if (!ended)
        return reply(ERROR_HEX_FORMAT, "%s is not a valid hex file (line %d)", path, number)->result;
    return FM_OK;
}

/* Marks the whole of every page that the file writes, so that its gaps take the fill byte. */
static void fill_pages(uint32_t size, uint32_t page_size)
{
    for (uint32_t page = 0; page < size; page += page_size)
        if (memchr(present + page, 1, page_size) != NULL)
            memset(present + page, 1, page_size);
}

static uint32_t count_present(uint32_t size)
{
    uint32_t count = 0;

    for (uint32_t i = 0; i < size; i++)
        count += present[i];
    return count;
}

/*
 * Writes the marked bytes of the image into memory, chunk by chunk, reporting progress. Flash
 * bits are only cleared; other memories take the bytes as they are.
 */
static RESULTS *write_image(uint8_t *memory, uint32_t size, int is_flash, PROGRESSFUNC progress, void *param)
{
    uint32_t total = count_present(size), done = 0;

    for (uint32_t chunk = 0; chunk < size; chunk += CHUNK)
    {
        uint32_t end = chunk + CHUNK < size ? chunk + CHUNK : size, written = 0;

        for (uint32_t i = chunk; i < end; i++)
            if (present[i])
            {
                memory[i] = is_flash ? memory[i] & image[i] : image[i];
                written++;
            }
        done += written;
        if (written && !report(progress, param, PROGRAMMING, done, total))
            return CANCELLED();
    }
    return reply(FM_OK, "Programmed %u bytes", total);
}

static RESULTS *program_flash(const char *path, int checksums, int fill, uint8_t fillbyte, PROGRESSFUNC progress, void *param)
{
    NEED_DEVICE();
    if (read_hex(path, FLASH_SIZE, fill ? fillbyte : 0xFF) != FM_OK)
        return &results;
    if (fill)
        fill_pages(FLASH_SIZE, PAGE_SIZE);
    if (checksums && present[0])
    {
        /* The valid user code checksum: the first eight vector words add up to zero. */
        uint32_t sum = 0;
        for (int word = 0; word < 7; word++)
            sum += (uint32_t)image[word * 4] | (uint32_t)image[word * 4 + 1] << 8 | (uint32_t)image[word * 4 + 2] << 16 | (uint32_t)image[word * 4 + 3] << 24;
        sum = 0u - sum;
        for (int i = 0; i < 4; i++)
        {
            image[0x1C + i] = (uint8_t)(sum >> (8 * i));
            present[0x1C + i] = 1;
        }
    }
    return write_image(dev.flash, FLASH_SIZE, 1, progress, param);
}

RESULTS *_fm_version(void)
{
    begin("version");
    return reply(FM_OK, "1.0");
}

RESULTS *_fm_longversion(void)
{
    begin("longversion");
    return reply(FM_OK, "1.0, a stand-in that simulates one LPC1785 in its CAN bootloader");
}

RESULTS *_fm_connect(const CANOPTIONS *options, int optionssize)
{
    const char *node = getenv("SIM_NODE_ID");
    int nodeid = node != NULL && *node ? (int)strtol(node, NULL, 0) : DEFAULT_NODE_ID;

    begin("connect");
    if (options == NULL || optionssize != (int)sizeof(CANOPTIONS) || options->selecteddevice != DEVICE_LPC1785)
        return reply(ERROR_INVALID_PARAMETER, "Invalid connect options");
    if (!dev.in_bootloader || options->interfacetype != CAN_PCAN || options->baudrate != BAUDRATE || options->osc != OSCILLATOR || options->nodeid != nodeid)
        return reply(ERROR_NO_RESPONSE, "No answer from node 0x%02X at %d kbaud within %d ms", options->nodeid, options->baudrate, options->sdotimeout);
    dev.connected = 1;
    dev.flashbank = options->flashbank;
    put_be(BAUDRATE, 4);
    return reply(FM_OK, "Connected at %d kbaud", BAUDRATE);
}

RESULTS *_fm_disconnect(void)
{
    begin("disconnect");
    dev.connected = 0;
    return reply(FM_OK, "Disconnected");
}

RESULTS *_fm_select_device(int device, uint32_t flashbank)
{
    begin("select_device");
    if (device != DEVICE_LPC1785)
        return reply(ERROR_INVALID_PARAMETER, "Unknown device %d", device);
    dev.flashbank = flashbank;
    return reply(FM_OK, "LPC1785 selected");
}

RESULTS *_fm_read_signature(void)
{
    begin("read_signature");
    NEED_DEVICE();
    return reply(FM_OK, "%u", PART_ID);
}

RESULTS *_fm_bootloader_version(void)
{
    begin("bootloader_version");
    NEED_DEVICE();
    return reply(FM_OK, "%u.%u", dev.boot[0], dev.boot[1]);
}

RESULTS *_fm_serial_number(void)
{
    begin("serial_number");
    NEED_DEVICE();
    return reply(FM_OK, "%08X %08X %08X %08X", dev.serial[0], dev.serial[1], dev.serial[2], dev.serial[3]);
}

RESULTS *_fm_erase(int mode, const int *blocks, int protectisp, PROGRESSFUNC progress, void *param, const char *path)
{
    int count = 0;

    begin("erase");
    NEED_DEVICE();
    if (mode != ERASE_DEVICE && (mode != ERASE_BLOCKS || blocks == NULL))
        return reply(ERROR_INVALID_PARAMETER, "Invalid erase mode or sector list");
    for (int sector = 0; sector < SECTORS; sector++)
    {
        if (mode == ERASE_BLOCKS && !blocks[sector])
            continue;
        memset(dev.flash + sector_start(sector), 0xFF, sector_start(sector + 1) - sector_start(sector));
        if (!report(progress, param, ERASING, (uint32_t)++count, SECTORS))
            return CANCELLED();
    }
    return reply(FM_OK, "Erased %d sectors", count);
}

RESULTS *_fm_erase_pages(const int *pages, int protectisp, PROGRESSFUNC progress, void *param)
{
    int count = 0;

    begin("erase_pages");
    NEED_DEVICE();
    if (pages == NULL)
        return reply(ERROR_INVALID_PARAMETER, "No page list");
    for (uint32_t page = 0; page < PAGES; page++)
    {
        if (!pages[page])
            continue;
        memset(dev.flash + page * PAGE_SIZE, 0xFF, PAGE_SIZE);
        if (!report(progress, param, ERASING, (uint32_t)++count, PAGES))
            return CANCELLED();
    }
    return reply(FM_OK, "Erased %d pages", count);
}

RESULTS *_fm_program(const char *path, int checksums, int fill, uint8_t fillbyte, int protectisp, const char *jitcmd, const char *jitoptions, int jittimeout, int finishopt, int options, PROGRESSFUNC progress, void *param)
{
    begin("program");
    if (jitcmd != NULL && *jitcmd)
        return reply(ERROR_INVALID_PARAMETER, "JIT modules are not simulated");
    return program_flash(path, checksums, fill, fillbyte, progress, param);
}

RESULTS *_fm_program2(const char *path, int checksums, int fill, uint8_t fillbyte, int protectisp, int productiontasknum, const void *productiontasks, int finishopt, int options, PROGRESSFUNC progress, void *param)
{
    begin("program2");
    return program_flash(path, checksums, fill, fillbyte, progress, param);
}

RESULTS *_fm_verify(const char *path, int ignorechecksumlocs, PROGRESSFUNC progress, void *param)
{
    uint32_t total, done = 0;

    begin("verify");
    NEED_DEVICE();
    if (read_hex(path, FLASH_SIZE, 0xFF) != FM_OK)
        return &results;
    if (ignorechecksumlocs)
        memset(present + 0x1C, 0, 4);
    total = count_present(FLASH_SIZE);
    for (uint32_t chunk = 0; chunk < FLASH_SIZE; chunk += CHUNK)
    {
        uint32_t compared = 0;
        for (uint32_t i = chunk; i < chunk + CHUNK; i++)
        {
            if (!present[i])
                continue;
            if (dev.flash[i] != image[i])
                return reply(ERROR_VERIFY, "Verify failed at address 0x%08X: device 0x%02X, file 0x%02X", i, dev.flash[i], image[i]);
            compared++;
        }
        done += compared;
        if (compared && !report(progress, param, VERIFYING, done, total))
            return CANCELLED();
    }
    return reply(FM_OK, "Verified %u bytes", total);
}

RESULTS *_fm_blank_check(uint32_t start, uint32_t end)
{
    begin("blank_check");
    NEED_DEVICE();
    if (!check_range(start, end, FLASH_SIZE))
        return reply(ERROR_ADDRESS_RANGE, "Invalid range 0x%X to 0x%X", start, end);
    for (uint32_t i = start; i <= end; i++)
        if (dev.flash[i] != 0xFF)
        {
            put_be(i, 3);
            return reply(FM_OK_NOTBLANK, "Not blank at 0x%X", i);
        }
    return reply(FM_OK_BLANK, "Blank");
}

/* Copies start..end of the flash to buffer in chunks, reporting progress. */
static RESULTS *read_flash(uint32_t start, uint32_t end, uint8_t *buffer, FILE *file, PROGRESSFUNC progress, void *param)
{
    uint32_t total = end - start + 1, upper = 0xFFFFFFFFu;

    for (uint32_t at = start; at <= end; at += CHUNK)
    {
        uint32_t length = end - at + 1 < CHUNK ? end - at + 1 : CHUNK, count;
        if (buffer != NULL)
            memcpy(buffer + (at - start), dev.flash + at, length);
        /* Records of up to 16 bytes, none across a 64 KB boundary, each block of 64 KB led by
           its extended linear address. */
        for (uint32_t line = at; file != NULL && line < at + length; line += count)
        {
            uint32_t sum;
            count = at + length - line < 16 ? at + length - line : 16;
            if (count > 0x10000u - (line & 0xFFFF))
                count = 0x10000u - (line & 0xFFFF);
            if (line >> 16 != upper)
            {
                upper = line >> 16;
                fprintf(file, ":02000004%04X%02X\n", upper, (0u - (6 + (upper >> 8) + (upper & 0xFF))) & 0xFF);
            }
            sum = count + ((line >> 8) & 0xFF) + (line & 0xFF);
            fprintf(file, ":%02X%04X00", count, line & 0xFFFF);
            for (uint32_t i = 0; i < count; i++)
            {
                fprintf(file, "%02X", dev.flash[line + i]);
                sum += dev.flash[line + i];
            }
            fprintf(file, "%02X\n", (0u - sum) & 0xFF);
        }
        if (!report(progress, param, READING, at + length - start, total))
            return CANCELLED();
    }
    if (file != NULL)
        fprintf(file, ":00000001FF\n");
    return reply(FM_OK, "Read %u bytes", total);
}

RESULTS *_fm_read_data(uint32_t start, uint32_t end, const char *path, PROGRESSFUNC progress, void *param)
{
    FILE *file;

    begin("read_data");
    NEED_DEVICE();
    if (!check_range(start, end, FLASH_SIZE))
        return reply(ERROR_ADDRESS_RANGE, "Invalid range 0x%X to 0x%X", start, end);
    if (path == NULL || (file = fopen(path, "w")) == NULL)
        return reply(ERROR_FILE, "Cannot create the file %s", path != NULL ? path : "(none)");
    read_flash(start, end, NULL, file, progress, param);
    fclose(file);
    return &results;
}

RESULTS *_fm_read_data_to_buffer(uint32_t start, uint32_t end, uint8_t *buffer, PROGRESSFUNC progress, void *param)
{
    begin("read_data_to_buffer");
    NEED_DEVICE();
    if (!check_range(start, end, FLASH_SIZE) || buffer == NULL)
        return reply(ERROR_ADDRESS_RANGE, "Invalid range 0x%X to 0x%X", start, end);
    return read_flash(start, end, buffer, NULL, progress, param);
}

static RESULTS *read_bytes(const uint8_t *bytes, int count)
{
    NEED_DEVICE();
    memcpy(results.data, bytes, (size_t)count);
    return reply(FM_OK, "%d bytes read", count);
}

static RESULTS *program_bytes(uint8_t *bytes, int count, const int *values)
{
    NEED_DEVICE();
    if (values == NULL)
        return reply(ERROR_INVALID_PARAMETER, "No values");
    for (int i = 0; i < count; i++)
        bytes[i] = (uint8_t)values[i];
    return reply(FM_OK, "%d bytes programmed", count);
}

RESULTS *_fm_read_security_bits(void)
{
    begin("read_security_bits");
    return read_bytes(dev.security, SECURITY_BYTES);
}

RESULTS *_fm_program_security_bits(const int *bits)
{
    begin("program_security_bits");
    return program_bytes(dev.security, SECURITY_BYTES, bits);
}

RESULTS *_fm_read_addl_security_bits(void)
{
    begin("read_addl_security_bits");
    return read_bytes(dev.addl_security, ADDL_SECURITY_BYTES);
}

RESULTS *_fm_program_addl_security_bits(const int *bits)
{
    begin("program_addl_security_bits");
    return program_bytes(dev.addl_security, ADDL_SECURITY_BYTES, bits);
}

RESULTS *_fm_erase_addl_security_bits(void)
{
    begin("erase_addl_security_bits");
    NEED_DEVICE();
    memset(dev.addl_security, 0, sizeof dev.addl_security);
    return reply(FM_OK, "Additional security bits erased");
}

RESULTS *_fm_read_eeprom_security_bits(void)
{
    begin("read_eeprom_security_bits");
    return read_bytes(dev.eeprom_security, EEPROM_PAGES);
}

RESULTS *_fm_program_eeprom_security_bits(const int *bits)
{
    begin("program_eeprom_security_bits");
    return program_bytes(dev.eeprom_security, EEPROM_PAGES, bits);
}

RESULTS *_fm_read_boot_vector_status_byte(void)
{
    begin("read_boot_vector_status_byte");
    NEED_DEVICE();
    put_be(dev.boot_vector, 2);
    results.data[2] = dev.status_byte;
    return reply(FM_OK, "Boot vector 0x%04X, status byte 0x%02X", dev.boot_vector, dev.status_byte);
}

RESULTS *_fm_erase_boot_vector_status_byte(void)
{
    begin("erase_boot_vector_status_byte");
    NEED_DEVICE();
    dev.boot_vector = 0xFFFF;
    dev.status_byte = 0xFF;
    return reply(FM_OK, "Boot vector and status byte erased");
}

RESULTS *_fm_program_boot_vector(int value)
{
    begin("program_boot_vector");
    NEED_DEVICE();
    if (value < 0 || value > 0xFFFF)
        return reply(ERROR_INVALID_PARAMETER, "The boot vector has 16 bits");
    dev.boot_vector = (uint32_t)value;
    return reply(FM_OK, "Boot vector programmed");
}

RESULTS *_fm_program_status_byte(uint8_t value)
{
    begin("program_status_byte");
    NEED_DEVICE();
    dev.status_byte = value;
    return reply(FM_OK, "Status byte programmed");
}

RESULTS *_fm_read_configuration(void)
{
    begin("read_configuration");
    NEED_DEVICE();
    put_be(dev.configuration, 4);
    return reply(FM_OK, "Configuration 0x%08X", dev.configuration);
}

RESULTS *_fm_program_configuration(uint32_t value)
{
    begin("program_configuration");
    NEED_DEVICE();
    if (dev.configuration_protected)
        return reply(ERROR_PROTECTED, "The configuration is protected");
    dev.configuration = value;
    dev.configuration_protected = 1;
    return reply(FM_OK, "Configuration programmed and protected");
}

RESULTS *_fm_clear_configuration_protection(void)
{
    begin("clear_configuration_protection");
    NEED_DEVICE();
    dev.configuration_protected = 0;
    return reply(FM_OK, "Configuration protection cleared");
}

RESULTS *_fm_read_clocks_bit(void)
{
    begin("read_clocks_bit");
    return read_bytes(&dev.clocks_bit, 1);
}

RESULTS *_fm_program_clocks_bit(void)
{
    begin("program_clocks_bit");
    NEED_DEVICE();
    dev.clocks_bit = 1;
    return reply(FM_OK, "Clocks bit programmed");
}

RESULTS *_fm_read_crc(uint32_t block)
{
    uint32_t start, length;

    begin("read_crc");
    NEED_DEVICE();
    if (!block_range(block, &start, &length))
        return reply(ERROR_INVALID_PARAMETER, "Invalid block %u", block);
    put_be(crc32(dev.flash + start, length), 4);
    return reply(FM_OK, "CRC read");
}

RESULTS *_fm_read_misr(uint32_t block)
{
    uint32_t start, length, sign[4] = { 0, 0, 0, 0 };

    begin("read_misr");
    NEED_DEVICE();
    if (!block_range(block, &start, &length))
        return reply(ERROR_INVALID_PARAMETER, "Invalid block %u", block);
    for (uint32_t at = start; at < start + length; at += 16)
    {
        /* Each step shifts the 128-bit signature right, feeds back bits 0, 2, 27 and 29 into bit
           127 and adds in the next 128-bit word. */
        uint32_t feedback = (sign[0] ^ (sign[0] >> 2) ^ (sign[0] >> 27) ^ (sign[0] >> 29)) & 1u;
        for (int i = 0; i < 4; i++)
        {
            uint32_t word;
            memcpy(&word, dev.flash + at + 4 * i, 4);
            sign[i] = (sign[i] >> 1) | (i < 3 ? sign[i + 1] << 31 : feedback << 31);
            sign[i] ^= word;
        }
    }
    memcpy(results.data, sign, sizeof sign);
    return reply(FM_OK, "MISR read");
}

RESULTS *_fm_set_password(const uint8_t *password, int passwordlength)
{
    begin("set_password");
    NEED_DEVICE();
    if (password == NULL || passwordlength <= 0 || passwordlength > (int)sizeof dev.password)
        return reply(ERROR_INVALID_PARAMETER, "A password has 1 to %d bytes", (int)sizeof dev.password);
    memcpy(dev.password, password, (size_t)passwordlength);
    dev.password_length = passwordlength;
    return reply(FM_OK, "Password set");
}

RESULTS *_fm_verify_password(const uint8_t *password, int passwordlength)
{
    begin("verify_password");
    NEED_DEVICE();
    if (password == NULL || passwordlength != dev.password_length || memcmp(password, dev.password, (size_t)passwordlength) != 0)
        return reply(ERROR_PASSWORD, "Wrong password");
    return reply(FM_OK, "Password verified");
}

RESULTS *_fm_reset_password(void)
{
    begin("reset_password");
    NEED_DEVICE();
    dev.password_length = 0;
    return reply(FM_OK, "Password reset");
}

RESULTS *_fm_read_eeprom_crc(uint32_t page)
{
    begin("read_eeprom_crc");
    NEED_DEVICE();
    if (page >= EEPROM_PAGES)
        return reply(ERROR_INVALID_PARAMETER, "Invalid EEPROM page %u", page);
    put_be(crc32(dev.eeprom + page * EEPROM_PAGE_SIZE, EEPROM_PAGE_SIZE), 4);
    return reply(FM_OK, "EEPROM CRC read");
}

RESULTS *_fm_erase_eeprom_pages(const int *pages, PROGRESSFUNC progress, void *param)
{
    int count = 0;

    begin("erase_eeprom_pages");
    NEED_DEVICE();
    if (pages == NULL)
        return reply(ERROR_INVALID_PARAMETER, "No page list");
    for (uint32_t page = 0; page < EEPROM_PAGES; page++)
    {
        if (!pages[page])
            continue;
        memset(dev.eeprom + page * EEPROM_PAGE_SIZE, 0xFF, EEPROM_PAGE_SIZE);
        if (!report(progress, param, ERASING, (uint32_t)++count, EEPROM_PAGES))
            return CANCELLED();
    }
    return reply(FM_OK, "Erased %d EEPROM pages", count);
}

RESULTS *_fm_program_eeprom(const char *path, int checksums, int fill, uint8_t fillbyte, const char *jitcmd, const char *jitoptions, int jittimeout, PROGRESSFUNC progress, void *param)
{
    begin("program_eeprom");
    NEED_DEVICE();
    if (jitcmd != NULL && *jitcmd)
        return reply(ERROR_INVALID_PARAMETER, "JIT modules are not simulated");
    if (read_hex(path, EEPROM_SIZE, fill ? fillbyte : 0xFF) != FM_OK)
        return &results;
    if (fill)
        fill_pages(EEPROM_SIZE, EEPROM_PAGE_SIZE);
    return write_image(dev.eeprom, EEPROM_SIZE, 0, progress, param);
}

RESULTS *_fm_program_eeprom_from_buffer(const uint8_t *buffer, uint32_t eepromaddress, uint32_t length)
{
    begin("program_eeprom_from_buffer");
    NEED_DEVICE();
    if (buffer == NULL || length == 0 || !check_range(eepromaddress, eepromaddress + length - 1, EEPROM_SIZE))
        return reply(ERROR_ADDRESS_RANGE, "Invalid EEPROM range");
    memcpy(dev.eeprom + eepromaddress, buffer, length);
    return reply(FM_OK, "Programmed %u EEPROM bytes", length);
}

RESULTS *_fm_read_eeprom_to_buffer(uint8_t *buffer, uint32_t eepromaddress, uint32_t length)
{
    begin("read_eeprom_to_buffer");
    NEED_DEVICE();
    if (buffer == NULL || length == 0 || !check_range(eepromaddress, eepromaddress + length - 1, EEPROM_SIZE))
        return reply(ERROR_ADDRESS_RANGE, "Invalid EEPROM range");
    memcpy(buffer, dev.eeprom + eepromaddress, length);
    return reply(FM_OK, "Read %u EEPROM bytes", length);
}

RESULTS *_fm_reset(int type, uint32_t address, uint32_t options)
{
    begin("reset");
    NEED_DEVICE();
    if (type != 0)
        return reply(ERROR_INVALID_PARAMETER, "Unknown reset type %d", type);
    /* The device leaves its bootloader and runs its code; a connect now gets no answer. */
    dev.run_address = address;
    dev.connected = 0;
    dev.in_bootloader = 0;
    return reply(FM_OK, "Running from 0x%08X", address);
}

RESULTS *_fm_start_bootloader(const char *comportname, int baudrate, const char *command, int halfduplex, int brk, int interfacetype)
{
    begin("start_bootloader");
    dev.in_bootloader = 1;
    return reply(FM_OK, "Bootloader started");
}

RESULTS *_fm_update_bootloader(const char *path, PROGRESSFUNC progress, void *param)
{
    begin("update_bootloader");
    NEED_DEVICE();
    if (read_hex(path, BOOT_SIZE, 0xFF) != FM_OK)
        return &results;
    return write_image(dev.boot, BOOT_SIZE, 0, progress, param);
}

RESULTS *_fm_activate_flash_bank(int flashbank)
{
    begin("activate_flash_bank");
    NEED_DEVICE();
    dev.flashbank = (uint32_t)flashbank;
    return reply(FM_OK, "Flash bank %d active", flashbank);
}

RESULTS *_fm_enable_softice(void)
{
    begin("enable_softice");
    NEED_DEVICE();
    dev.softice = 1;
    return reply(FM_OK, "SoftICE enabled");
}

RESULTS *_fm_select_debug_mode(int mode, const char *path)
{
    begin("select_debug_mode");
    if (debugfile != NULL)
        fclose(debugfile);
    debugfile = NULL;
    if (mode == DEBUG_ENABLE && (path == NULL || (debugfile = fopen(path, "a")) == NULL))
        return reply(ERROR_FILE, "Cannot open the debug file %s", path != NULL ? path : "(none)");
    return reply(FM_OK, mode == DEBUG_ENABLE ? "Debug mode on" : "Debug mode off");
}

void _fm_set_timeouts(uint32_t shorttimeout, uint32_t longtimeout)
{
    power_on();
    dev.short_timeout = shorttimeout;
    dev.long_timeout = longtimeout;
}

void _fm_set_default_timeouts(void)
{
    _fm_set_timeouts(DEFAULT_SHORT_TIMEOUT, DEFAULT_LONG_TIMEOUT);
}

void _fm_set_autobaud_configuration(uint32_t readtimeout, uint32_t writetimeout, int retries)
{
    dev.autobaud_read_timeout = readtimeout;
    dev.autobaud_write_timeout = writetimeout;
    dev.autobaud_retries = retries;
}

RESULTS *_fm_cancelautobaud(void)
{
    begin("cancelautobaud");
    return reply(FM_OK, "No autobaud under way");
}

RESULTS *_fm_raw_connect(const char *comportname, int baudrate, int hwconfig, int interfacetype)
{
    begin("raw_connect");
    if (comportname == NULL || !*comportname || baudrate <= 0)
        return reply(ERROR_INVALID_PARAMETER, "A port name and a baud rate are needed");
    dev.raw_connected = 1;
    dev.raw_count = 0;
    return reply(FM_OK, "%s open at %d baud", comportname, baudrate);
}

RESULTS *_fm_raw_disconnect(void)
{
    begin("raw_disconnect");
    dev.raw_connected = 0;
    return reply(FM_OK, "Raw link closed");
}

RESULTS *_fm_raw_transmit(const uint8_t *buffer, uint32_t bytestowrite)
{
    begin("raw_transmit");
    NEED_RAW();
    if (buffer == NULL || bytestowrite > RAW_BUFFER - dev.raw_count)
        return reply(ERROR_GENERIC, "The loopback buffer is full");
    memcpy(dev.raw + dev.raw_count, buffer, bytestowrite);
    dev.raw_count += bytestowrite;
    return reply(FM_OK, "Sent %u bytes", bytestowrite);
}

RESULTS *_fm_raw_receive(uint8_t *buffer, uint32_t bytestoread, uint32_t *bytesread)
{
    uint32_t count = bytestoread < dev.raw_count ? bytestoread : dev.raw_count;

    begin("raw_receive");
    *bytesread = 0;
    NEED_RAW();
    memcpy(buffer, dev.raw, count);
    memmove(dev.raw, dev.raw + count, dev.raw_count - count);
    dev.raw_count -= count;
    *bytesread = count;
    return reply(FM_OK, "Received %u bytes", count);
}

RESULTS *_fm_raw_cancelreceive(void)
{
    begin("raw_cancelreceive");
    NEED_RAW();
    dev.raw_count = 0;
    return reply(FM_OK, "Receive cancelled");
}
