/* Stand-in for the tablet's EC driver and the EC behind it, for the tests on Linux.
 * Built as kernel32.dll.so beside the tests, so that DriverAccess's P/Invoke calls land here.
 * It exports only the kernel32 calls that DriverAccess makes, and keeps the EC's registers
 * and its 256 kb flash in memory. */
#include <stdint.h>
#include <string.h>

#define FLASH_SIZE (256 * 1024)
#define APP_SIZE (125 * 1024)
#define ROW_SIZE 256
#define EC_PAGE_SIZE 64
#define ADDRESS_SIZE 4
#define ISP_ENTER_MODE_REG 0xF2
#define ISP_EXIT_MODE_REG 0xF3
#define ISP_KEY 0xA5

#define IOCTL_READ_EC_WORD 0x222000
#define IOCTL_WRITE_EC_WORD 0x222004
#define IOCTL_ERASE_APPLICATION 0x222008
#define IOCTL_ERASE_ROW 0x22200C
#define IOCTL_SELECT_PAGE 0x222010
#define IOCTL_WRITE_PAGE 0x222014
#define IOCTL_READ_PAGE 0x222018

static const char DEVICE_NAME[] = "\\\\.\\EcAccess";
static int device;
#define DEVICE_HANDLE ((void *)&device)
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* Charger present, version 1.01, 256 kb chip, update compatibility 1, slot code 0x42 (MainWindow then writes slot A). */
static uint16_t registers[256] = { [0x84] = 1, [0x90] = 0x0101, [0xAC] = 0x2000, [0xAD] = 1, [0xF0] = 0x42, [0xF1] = 0 };
static uint8_t flash[FLASH_SIZE] = { [0 ... FLASH_SIZE - 1] = 0xFF };
static int update_mode;

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t creation, uint32_t flags, void *template_file)
{
    size_t i;
    for (i = 0; 0 != DEVICE_NAME[i]; i++)
    {
        if (name[i] != (uint16_t)DEVICE_NAME[i])
        {
            return INVALID_HANDLE_VALUE;
        }
    }
    return (0 == name[i]) ? DEVICE_HANDLE : INVALID_HANDLE_VALUE;
}

int CloseHandle(void *handle)
{
    return DEVICE_HANDLE == handle;
}

static int write_register(uint8_t reg, uint16_t value)
{
    if ((ISP_ENTER_MODE_REG == reg) && (ISP_KEY == value))
    {
        update_mode = 1;
        return 1;
    }
    if ((ISP_EXIT_MODE_REG == reg) && (ISP_KEY == value))
    {
        update_mode = 0;
        return 1;
    }
    return 0;
}

static int flash_request(uint32_t code, uint32_t address, const uint8_t *data, uint32_t length, uint8_t *out,
                         uint32_t out_size, uint32_t *returned)
{
    switch (code)
    {
    case IOCTL_ERASE_APPLICATION:
        if (address + APP_SIZE > FLASH_SIZE)
        {
            return 0;
        }
        memset(flash + address, 0xFF, APP_SIZE);
        return 1;
    case IOCTL_ERASE_ROW:
        if (address >= FLASH_SIZE)
        {
            return 0;
        }
        memset(flash + (address - address % ROW_SIZE), 0xFF, ROW_SIZE);
        return 1;
    case IOCTL_SELECT_PAGE:
        return address < FLASH_SIZE;
    case IOCTL_WRITE_PAGE:
        if ((EC_PAGE_SIZE != length) || (address + EC_PAGE_SIZE > FLASH_SIZE))
        {
            return 0;
        }
        memcpy(flash + address, data, EC_PAGE_SIZE);
        return 1;
    case IOCTL_READ_PAGE:
        if ((EC_PAGE_SIZE != out_size) || (address + EC_PAGE_SIZE > FLASH_SIZE))
        {
            return 0;
        }
        memcpy(out, flash + address, EC_PAGE_SIZE);
        *returned = EC_PAGE_SIZE;
        return 1;
    }
    return 0;
}

int DeviceIoControl(void *handle, uint32_t code, const uint8_t *in, uint32_t in_size, uint8_t *out,
                    uint32_t out_size, uint32_t *returned, void *overlapped)
{
    *returned = 0;
    if (DEVICE_HANDLE != handle)
    {
        return 0;
    }
    if ((IOCTL_READ_EC_WORD == code) && (1 == in_size) && (2 == out_size))
    {
        out[0] = registers[in[0]] & 0xFF;
        out[1] = registers[in[0]] >> 8;
        *returned = 2;
        return 1;
    }
    if ((IOCTL_WRITE_EC_WORD == code) && (3 == in_size))
    {
        return write_register(in[0], in[1] | (in[2] << 8));
    }
    /* Flash calls fail outside update mode. */
    if ((0 == update_mode) || (in_size < ADDRESS_SIZE))
    {
        return 0;
    }
    return flash_request(code, in[0] | (in[1] << 8) | (in[2] << 16) | ((uint32_t)in[3] << 24), in + ADDRESS_SIZE,
                         in_size - ADDRESS_SIZE, out, out_size, returned);
}
