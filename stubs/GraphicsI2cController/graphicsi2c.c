/*
 * Stand-in for the vendor's GraphicsI2cController.dll (I2C access to the
 * graphics card's RGB controller), so that the C# GraphicsI2cService runs on
 * Linux in tests. It touches no hardware: it keeps the controller's 256 byte
 * registers in memory for the lifetime of the process (Initialize and
 * Cleanup clear nothing, so what one service instance writes another can
 * read back). Never-written registers read 0. A write of N bytes at offset O
 * stores them at O..O+N-1; a read of N bytes at O returns those registers.
 * Returns 0 (I2C_SUCCESS) or -5 (I2C_ERROR_INVALID_PARAMETER), the codes
 * GraphicsI2cService declares.
 * Build: gcc -shared -fPIC -O2 -o <outdir>/GraphicsI2cController.dll stubs/GraphicsI2cController/graphicsi2c.c
 */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <string.h>

#define I2C_SUCCESS 0
#define I2C_ERROR_INVALID_PARAMETER (-5)
#define REGS 256

static unsigned char regs[REGS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int valid(unsigned char offset, int size, const unsigned char *data)
{
    return data != NULL && size > 0 && size <= REGS - offset;
}

int GraphicsI2c_Initialize(void)
{
    return I2C_SUCCESS;
}

void GraphicsI2c_Cleanup(void)
{
}

int GraphicsI2c_Read(unsigned char offset, int dataSize, unsigned char *outData)
{
    if (!valid(offset, dataSize, outData))
        return I2C_ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    memcpy(outData, &regs[offset], (size_t)dataSize);
    pthread_mutex_unlock(&lock);
    return I2C_SUCCESS;
}

int GraphicsI2c_Write(unsigned char offset, int dataSize, const unsigned char *inData)
{
    if (!valid(offset, dataSize, inData))
        return I2C_ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    memcpy(&regs[offset], inData, (size_t)dataSize);
    pthread_mutex_unlock(&lock);
    return I2C_SUCCESS;
}
