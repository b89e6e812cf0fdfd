// Stand-in for the XInput gamepad driver (xinput1_4.dll): pad 0 is connected and its buttons are the number in the file named by $DRALEREL_XINPUT_FILE.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    uint16_t wButtons;
    uint8_t bLeftTrigger;
    uint8_t bRightTrigger;
    int16_t sThumbLX;
    int16_t sThumbLY;
    int16_t sThumbRX;
    int16_t sThumbRY;
} XINPUT_GAMEPAD;

typedef struct
{
    uint32_t dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

static uint32_t s_packet;
static uint16_t s_buttons;

// Read on each call, as a pad is polled: no file or no number means no button held.
static uint16_t read_buttons(void)
{
    const char *path = getenv("DRALEREL_XINPUT_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    long buttons = 0;
    if (file)
    {
        if (fscanf(file, "%li", &buttons) != 1)
        {
            buttons = 0;
        }
        fclose(file);
    }
    return (uint16_t)buttons;
}

uint32_t XInputGetState(uint32_t userIndex, XINPUT_STATE *state)
{
    if (userIndex != 0)
    {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    uint16_t buttons = read_buttons();
    if (buttons != s_buttons)
    {
        s_buttons = buttons;
        s_packet++;
    }
    state->dwPacketNumber = s_packet;
    state->Gamepad = (XINPUT_GAMEPAD){ .wButtons = buttons };
    return ERROR_SUCCESS;
}
