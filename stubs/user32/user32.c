/* Stand-in for the keyboard hook of Windows' user32.dll, on X RECORD: each KeyPress reaches the hook
   procedure, from a thread of its own, as WM_KEYDOWN. It swallows no key. */
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>

typedef intptr_t (*HookProc)(int, intptr_t, void *);

typedef struct
{
    Display *control, *data;
    XRecordContext context;
    HookProc proc;
    pthread_t thread;
    sem_t live;
} Hook;

static int VirtualKey(KeySym sym)
{
    if (sym >= XK_a && sym <= XK_z) return 'A' + sym - XK_a;
    if (sym >= XK_0 && sym <= XK_9) return sym;
    if (sym >= XK_F1 && sym <= XK_F24) return 0x70 + sym - XK_F1;
    if (sym >= XK_Left && sym <= XK_Down) return 0x25 + sym - XK_Left;
    switch (sym)
    {
        case XK_space: return 0x20;
        case XK_BackSpace: return 0x08;
        case XK_Return: return 0x0D;
        case XK_Escape: return 0x1B;
    }
    return 0;
}

static void Intercept(XPointer closure, XRecordInterceptData *recorded)
{
    Hook *hook = (Hook *)closure;
    if (recorded->category == XRecordStartOfData)
        sem_post(&hook->live);
    else if (recorded->category == XRecordFromServer && recorded->data[0] == KeyPress)
    {
        /* KBDLLHOOKSTRUCT, vkCode first */
        int block[6] = { VirtualKey(XkbKeycodeToKeysym(hook->control, recorded->data[1], 0, 0)) };
        hook->proc(0, 0x0100, block);
    }
    XRecordFreeData(recorded);
}

static void *Run(void *closure)
{
    Hook *hook = closure;
    if (!XRecordEnableContext(hook->data, hook->context, Intercept, (XPointer)hook))
        sem_post(&hook->live);
    return NULL;
}

void *SetWindowsHookEx(int idHook, HookProc proc, void *module, unsigned threadId)
{
    XRecordClientSpec clients = XRecordAllClients;
    XRecordRange *range = XRecordAllocRange();
    Hook *hook = calloc(1, sizeof(Hook));
    XInitThreads();
    hook->proc = proc;
    hook->control = XOpenDisplay(NULL);
    hook->data = XOpenDisplay(NULL);
    range->device_events.first = range->device_events.last = KeyPress;
    hook->context = XRecordCreateContext(hook->control, 0, &clients, 1, &range, 1);
    XFree(range);
    /* Else enabling it on the other connection fails with XRecordBadContext */
    XSync(hook->control, False);
    sem_init(&hook->live, 0, 0);
    pthread_create(&hook->thread, NULL, Run, hook);
    sem_wait(&hook->live);
    return hook;
}

int UnhookWindowsHookEx(Hook *hook)
{
    XRecordDisableContext(hook->control, hook->context);
    XRecordFreeContext(hook->control, hook->context);
    XSync(hook->control, False);
    pthread_join(hook->thread, NULL);
    XCloseDisplay(hook->data);
    XCloseDisplay(hook->control);
    free(hook);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int nCode, intptr_t wParam, void *lParam)
{
    return 0;
}
