/*
 * Stand-in for the native SDK3 camera library (atcore) that AndorSDK3 imports, which can't be had here. Built on
 * Linux by Camera/Camera.csproj into the output as "atcore.dll", the name the imports ask for. It exports only
 * the functions AndorCameraDriver calls and simulates two cameras with 2048 x 2048 sensors and 16-bit pixels: each
 * keeps its area of interest and enumerated settings, and while acquiring, every wait for a buffer stands for one
 * external trigger and exposes the next frame into the oldest queued buffer. Feature names are UTF-16, as the
 * imports pass them. The error values other than success (0) and time-out (13), which AndorSDK3 names, are this
 * stand-in's own.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define AT_SUCCESS 0
#define AT_ERR_NOTINITIALISED 1
#define AT_ERR_NOTIMPLEMENTED 2
#define AT_ERR_INVALIDHANDLE 3
#define AT_ERR_OUTOFRANGE 4
#define AT_ERR_NOTWRITABLE 5
#define AT_ERR_INVALIDSIZE 6
#define AT_ERR_BUFFERFULL 7
#define AT_ERR_TIMEDOUT 13

#define HANDLE_SYSTEM 1
#define FIRST_CAMERA_HANDLE 100
#define CAMERA_COUNT 2
#define SENSOR_WIDTH 2048
#define SENSOR_HEIGHT 2048
#define QUEUE_LENGTH 256

typedef struct
{
    int open;
    int64_t left, top, width, height; /* left and top count from 1 */
    int trigger_mode, cycle_mode, pixel_encoding;
    int acquiring;
    int64_t frame_count;
    uint16_t *queue[QUEUE_LENGTH];
    int queue_start, queue_count;
} camera_t;

static int initialised;
static camera_t cameras[CAMERA_COUNT];

/* Compares a UTF-16 feature name with an ASCII name. */
static int is(const uint16_t *feature, const char *name)
{
    while (*name && *feature == (uint16_t)*name)
    {
        feature++;
        name++;
    }
    return *name == 0 && *feature == 0;
}

static camera_t *camera_of(int handle)
{
    int index = handle - FIRST_CAMERA_HANDLE;
    if (!initialised || index < 0 || index >= CAMERA_COUNT || !cameras[index].open)
        return 0;
    return &cameras[index];
}

static int64_t image_size_bytes(const camera_t *camera)
{
    return camera->width * 2 * camera->height;
}

int AT_InitialiseLibrary(void)
{
    initialised = 1;
    return AT_SUCCESS;
}

int AT_FinaliseLibrary(void)
{
    if (!initialised)
        return AT_ERR_NOTINITIALISED;
    memset(cameras, 0, sizeof(cameras));
    initialised = 0;
    return AT_SUCCESS;
}

int AT_Open(int index, int *handle)
{
    if (!initialised)
        return AT_ERR_NOTINITIALISED;
    if (index < 0 || index >= CAMERA_COUNT)
        return AT_ERR_OUTOFRANGE;
    camera_t *camera = &cameras[index];
    memset(camera, 0, sizeof(*camera));
    camera->open = 1;
    camera->left = 1;
    camera->top = 1;
    camera->width = SENSOR_WIDTH;
    camera->height = SENSOR_HEIGHT;
    *handle = FIRST_CAMERA_HANDLE + index;
    return AT_SUCCESS;
}

int AT_Close(int handle)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    camera->open = 0;
    return AT_SUCCESS;
}

int AT_GetInt(int handle, const uint16_t *feature, int64_t *value)
{
    if (handle == HANDLE_SYSTEM)
    {
        if (!initialised)
            return AT_ERR_NOTINITIALISED;
        if (!is(feature, "DeviceCount"))
            return AT_ERR_NOTIMPLEMENTED;
        *value = CAMERA_COUNT;
        return AT_SUCCESS;
    }
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (is(feature, "AOILeft"))
        *value = camera->left;
    else if (is(feature, "AOITop"))
        *value = camera->top;
    else if (is(feature, "AOIWidth"))
        *value = camera->width;
    else if (is(feature, "AOIHeight"))
        *value = camera->height;
    else if (is(feature, "AOIStride"))
        *value = camera->width * 2;
    else if (is(feature, "ImageSizeBytes"))
        *value = image_size_bytes(camera);
    else
        return AT_ERR_NOTIMPLEMENTED;
    return AT_SUCCESS;
}

/* The area of interest stays on the sensor and can't change while acquiring. */
int AT_SetInt(int handle, const uint16_t *feature, int64_t value)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (camera->acquiring)
        return AT_ERR_NOTWRITABLE;
    if (is(feature, "AOILeft") && value >= 1 && value + camera->width - 1 <= SENSOR_WIDTH)
        camera->left = value;
    else if (is(feature, "AOITop") && value >= 1 && value + camera->height - 1 <= SENSOR_HEIGHT)
        camera->top = value;
    else if (is(feature, "AOIWidth") && value >= 1 && camera->left + value - 1 <= SENSOR_WIDTH)
        camera->width = value;
    else if (is(feature, "AOIHeight") && value >= 1 && camera->top + value - 1 <= SENSOR_HEIGHT)
        camera->height = value;
    else if (is(feature, "AOILeft") || is(feature, "AOITop") || is(feature, "AOIWidth") || is(feature, "AOIHeight"))
        return AT_ERR_OUTOFRANGE;
    else
        return AT_ERR_NOTIMPLEMENTED;
    return AT_SUCCESS;
}

/* The sensor is cooled and held at -15 degrees Celsius. */
int AT_GetFloat(int handle, const uint16_t *feature, double *value)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (!is(feature, "SensorTemperature"))
        return AT_ERR_NOTIMPLEMENTED;
    *value = -15.0;
    return AT_SUCCESS;
}

/* Finds the index of a value among the comma-separated options. */
static int option_index(const uint16_t *value, const char *options)
{
    int index = 0;
    while (*options)
    {
        const uint16_t *v = value;
        while (*options && *options != ',' && *v == (uint16_t)*options)
        {
            v++;
            options++;
        }
        if (*v == 0 && (*options == ',' || *options == 0))
            return index;
        while (*options && *options != ',')
            options++;
        if (*options == ',')
            options++;
        index++;
    }
    return -1;
}

int AT_SetEnumeratedString(int handle, const uint16_t *feature, const uint16_t *value)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (camera->acquiring)
        return AT_ERR_NOTWRITABLE;
    int *setting;
    const char *options;
    if (is(feature, "TriggerMode"))
    {
        setting = &camera->trigger_mode;
        options = "Internal,External Exposure";
    }
    else if (is(feature, "CycleMode"))
    {
        setting = &camera->cycle_mode;
        options = "Fixed,Continuous";
    }
    else if (is(feature, "PixelEncoding"))
    {
        setting = &camera->pixel_encoding;
        options = "Mono16";
    }
    else
        return AT_ERR_NOTIMPLEMENTED;
    int index = option_index(value, options);
    if (index < 0)
        return AT_ERR_OUTOFRANGE;
    *setting = index;
    return AT_SUCCESS;
}

int AT_Command(int handle, const uint16_t *feature)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (is(feature, "AcquisitionStart"))
    {
        camera->acquiring = 1;
        camera->frame_count = 0;
    }
    else if (is(feature, "AcquisitionStop"))
        camera->acquiring = 0;
    else
        return AT_ERR_NOTIMPLEMENTED;
    return AT_SUCCESS;
}

int AT_QueueBuffer(int handle, uint16_t *buffer, int size)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (size < image_size_bytes(camera))
        return AT_ERR_INVALIDSIZE;
    if (camera->queue_count == QUEUE_LENGTH)
        return AT_ERR_BUFFERFULL;
    camera->queue[(camera->queue_start + camera->queue_count) % QUEUE_LENGTH] = buffer;
    camera->queue_count++;
    return AT_SUCCESS;
}

/* Exposes the next frame into the oldest queued buffer and hands it back: a gradient over the sensor that shifts
   with every frame and differs per camera. Without acquisition or queued buffer, no frame comes before the timeout. */
int AT_WaitBuffer(int handle, uint16_t **buffer, int *size, unsigned int timeout)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    if (!camera->acquiring || camera->queue_count == 0)
    {
        usleep(timeout * 1000u);
        return AT_ERR_TIMEDOUT;
    }
    uint16_t *frame = camera->queue[camera->queue_start];
    camera->queue_start = (camera->queue_start + 1) % QUEUE_LENGTH;
    camera->queue_count--;
    int index = handle - FIRST_CAMERA_HANDLE;
    for (int64_t y = 0; y < camera->height; y++)
        for (int64_t x = 0; x < camera->width; x++)
            frame[y * camera->width + x] = (uint16_t)(1000 * (index + 1) + 7 * camera->frame_count +
                                                      (camera->left - 1 + x) / 4 + (camera->top - 1 + y) / 2);
    camera->frame_count++;
    *buffer = frame;
    *size = (int)image_size_bytes(camera);
    return AT_SUCCESS;
}

int AT_Flush(int handle)
{
    camera_t *camera = camera_of(handle);
    if (!camera)
        return AT_ERR_INVALIDHANDLE;
    camera->queue_start = 0;
    camera->queue_count = 0;
    return AT_SUCCESS;
}
