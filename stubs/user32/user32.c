/* Stand-in for the two Windows calls of the font patch (003): GetActiveWindow and MessageBoxW.
 * .NET on Linux loads [DllImport("user32.dll")] from libuser32.dll.so beside the program; the
 * 003 project builds this file into it. The message box prints its title and message and reads
 * the answer from standard input: y or yes is IDYES (6), anything else or end of input IDNO (7). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define IDYES 6
#define IDNO 7

static int nextAnswer;

void *GetActiveWindow(void)
{
    return NULL;
}

/* For tests only: the answer of the next message box, instead of standard input. */
void user32_stub_set_next_answer(int answer)
{
    nextAnswer = answer;
}

static void print_utf16(const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c < 0x80)
            putchar((int)c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    printf("[MessageBox] ");
    print_utf16(caption);
    printf("\n");
    print_utf16(text);
    printf("\n[y/N] ");
    fflush(stdout);

    if (nextAnswer != 0)
    {
        int answer = nextAnswer;
        nextAnswer = 0;
        printf("%s\n", answer == IDYES ? "y" : "n");
        return answer;
    }

    char line[64];
    if (fgets(line, sizeof line, stdin) == NULL)
        return IDNO;
    line[strcspn(line, "\r\n")] = '\0';
    return strcasecmp(line, "y") == 0 || strcasecmp(line, "yes") == 0 ? IDYES : IDNO;
}
