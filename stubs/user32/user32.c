/*
 * Stand-in for Windows' user32 window-message calls, for when the program runs under Mono on
 * Linux, where there is no user32 and no other windows to receive messages. test.sh builds it into
 * libuser32.so; Mono finds it for "user32.dll" on LD_LIBRARY_PATH.
 *
 * RegisterWindowMessageW numbers names from 0xC000 up, one id per name ignoring case.
 * PostMessageW and SendMessageTimeoutW deliver nothing: each prints one line naming the call, the
 * target window, the message id and the name it was registered under, and reports success.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <pthread.h>
#include <wctype.h>

typedef uint16_t WCHAR;

#define FIRST_MESSAGE_ID 0xC000
#define MAX_MESSAGES     0x3FFF

static WCHAR          *registered[MAX_MESSAGES];
static unsigned        registered_count = 0;
static pthread_mutex_t registered_lock  = PTHREAD_MUTEX_INITIALIZER;

static size_t wide_length(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int same_name_ignoring_case(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *b; a++, b++)
        if (towlower(*a) != towlower(*b)) return 0;
    return *a == *b;
}

/* Writes a UTF-16 name to stdout as UTF-8 (characters of the Basic Multilingual Plane). */
static void print_name(const WCHAR *s)
{
    for (; *s; s++) {
        unsigned c = *s;
        if (c < 0x80)       putchar(c);
        else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
        else                { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

unsigned RegisterWindowMessageW(const WCHAR *name)
{
    unsigned id = 0;
    if (name == NULL || name[0] == 0) return 0;

    pthread_mutex_lock(&registered_lock);
    for (unsigned i = 0; i < registered_count && id == 0; i++)
        if (same_name_ignoring_case(registered[i], name)) id = FIRST_MESSAGE_ID + i;

    if (id == 0 && registered_count < MAX_MESSAGES) {
        size_t size = (wide_length(name) + 1) * sizeof(WCHAR);
        WCHAR *copy = malloc(size);
        if (copy != NULL) {
            for (size_t i = 0; i * sizeof(WCHAR) < size; i++) copy[i] = name[i];
            registered[registered_count] = copy;
            id = FIRST_MESSAGE_ID + registered_count++;
        }
    }
    pthread_mutex_unlock(&registered_lock);
    return id;
}

static void print_message(const char *call, void *hwnd, unsigned msg)
{
    pthread_mutex_lock(&registered_lock);
    printf("user32 stand-in: %s hwnd=%#lx msg=%#x", call, (unsigned long)(uintptr_t)hwnd, msg);
    if (msg >= FIRST_MESSAGE_ID && msg - FIRST_MESSAGE_ID < registered_count) {
        printf(" (");
        print_name(registered[msg - FIRST_MESSAGE_ID]);
        printf(")");
    }
    printf("\n");
    fflush(stdout);
    pthread_mutex_unlock(&registered_lock);
}

int PostMessageW(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    (void)wparam; (void)lparam;
    print_message("PostMessageW", hwnd, msg);
    return 1;
}

intptr_t SendMessageTimeoutW(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam,
                             unsigned flags, unsigned timeout, uintptr_t *result)
{
    (void)wparam; (void)lparam; (void)flags; (void)timeout;
    if (result != NULL) *result = 0;
    print_message("SendMessageTimeoutW", hwnd, msg);
    return 1;
}
