/*
 * Stand-in for the vendor's TRIXXMLIB.dll (AMD SMBus access), so that the C#
 * code (AmdSmbusService, AmdSmbusLightingService) runs on Linux in tests.
 * It touches no hardware: it keeps a register file in memory, 256 byte
 * registers for each 7-bit slave address, for the lifetime of the process
 * (OpenDeviceFile and CloseDeviceFile clear nothing, so what one service
 * instance writes another can read back). Never-written registers read 0.
 * A write of N bytes at command C stores them at registers C..C+N-1; a read
 * of N bytes at C returns those registers.
 * Build: gcc -shared -fPIC -O2 -o <outdir>/TRIXXMLIB.dll stubs/TRIXXMLIB/trixxmlib.c
 */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <string.h>

#define SMBUS_AMD 1     /* the only controller type the library serves */
#define SLAVES 128      /* 7-bit slave addresses */
#define REGS 256        /* 8-bit command / register numbers */

static unsigned char regs[SLAVES][REGS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* BOOL: nonzero on success. */
static int valid(int controller, int port, int slave, int command,
                 const unsigned char *buffer, int length)
{
    return controller == SMBUS_AMD && port >= 0 && port <= 0xFFFF
        && slave >= 0 && slave < SLAVES && command >= 0 && command < REGS
        && buffer != NULL && length > 0 && length <= REGS - command;
}

void OpenDeviceFile(void)
{
}

void CloseDeviceFile(void)
{
}

int SmbusReadByte(int controller, int port, int slave, int command,
                  unsigned char *buffer, int length)
{
    if (!valid(controller, port, slave, command, buffer, length))
        return 0;
    pthread_mutex_lock(&lock);
    memcpy(buffer, &regs[slave][command], (size_t)length);
    pthread_mutex_unlock(&lock);
    return 1;
}

int SmbusWriteByte(int controller, int port, int slave, int command,
                   unsigned char *buffer, int length)
{
    if (!valid(controller, port, slave, command, buffer, length))
        return 0;
    pthread_mutex_lock(&lock);
    memcpy(&regs[slave][command], buffer, (size_t)length);
    pthread_mutex_unlock(&lock);
    return 1;
}
