/*
 * Stand-in for the WinCE coredll.dll functions that 005's WinCeSharedMemory and WinCeEventHandle
 * import (CreateFileMapping, MapViewOfFile, UnmapViewOfFile, CreateEvent, OpenEvent, EventModify,
 * WaitForSingleObject, CloseHandle), over POSIX named shared memory, so that
 * SharedMemoryRpcTransport runs under Mono. Built by coredll.targets as libcoredll.dll.so,
 * the file Mono looks for on DllImport("coredll.dll").
 *
 * Each named object is a POSIX shared memory object: a mapping holds its bytes, an event holds a
 * process-shared mutex, condition and state. Every handle keeps a shared flock on its object, so,
 * as on WinCE, an object lives while any process holds a handle: one that nobody holds (left by a
 * process that ended) counts as absent, and the last handle closed removes the name.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define EVENT_RESET 2
#define EVENT_SET 3

typedef struct {
  pthread_mutex_t mutex;
  pthread_cond_t cond;
  int signaled;
  int manualReset;
} Event;

typedef struct {
  int fd;
  size_t size;
  Event *event;      /* mapped for events, NULL for mappings */
  char path[256];
} Handle;

typedef struct View {
  void *addr;
  size_t size;
  struct View *next;
} View;

static View *s_views = NULL;
static pthread_mutex_t s_viewsLock = PTHREAD_MUTEX_INITIALIZER;

/* Opens (or, with create, creates) the named object with a shared lock held. *isNew tells whether
   the caller must initialise it; it then holds an exclusive lock until it calls flock(LOCK_SH). */
static Handle *openNamed(const char *kind, const char *name, size_t size, int create, int *isNew)
{
  Handle *h = calloc(1, sizeof(Handle));
  snprintf(h->path, sizeof h->path, "/coredll.%s.%s", kind, name);
  h->fd = create ? shm_open(h->path, O_RDWR | O_CREAT | O_EXCL, 0666) : -1;
  *isNew = h->fd >= 0;
  if (*isNew)
  {
    flock(h->fd, LOCK_EX);
  }
  else
  {
    h->fd = shm_open(h->path, O_RDWR, 0);
    if (h->fd < 0)
    {
      free(h);
      return NULL;
    }
    if (flock(h->fd, LOCK_EX | LOCK_NB) == 0)
    {
      /* Nobody holds it: it is left over from a process that ended. */
      if (!create)
      {
        close(h->fd);
        free(h);
        return NULL;
      }
      *isNew = 1;
    }
  }
  if (*isNew)
  {
    ftruncate(h->fd, 0);
    ftruncate(h->fd, (off_t)size);
    h->size = size;
  }
  else
  {
    struct stat st;
    flock(h->fd, LOCK_SH); /* waits for the creator to finish */
    fstat(h->fd, &st);
    h->size = (size_t)st.st_size;
  }
  return h;
}

void *CreateFileMapping(void *file, void *attributes, unsigned int protect, unsigned int sizeHigh,
                        unsigned int sizeLow, const char *name)
{
  int isNew;
  Handle *h = openNamed("map", name, ((size_t)sizeHigh << 32) | sizeLow, 1, &isNew);
  if (h == NULL)
  {
    return NULL;
  }
  if (isNew)
  {
    flock(h->fd, LOCK_SH);
  }
  errno = isNew ? 0 : ERROR_ALREADY_EXISTS;
  return h;
}

void *MapViewOfFile(void *mapping, unsigned int access, unsigned int offsetHigh, unsigned int offsetLow,
                    unsigned int bytesToMap)
{
  Handle *h = mapping;
  size_t size = bytesToMap ? bytesToMap : h->size;
  void *addr = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, h->fd,
                    (off_t)(((size_t)offsetHigh << 32) | offsetLow));
  if (addr == MAP_FAILED)
  {
    return NULL;
  }
  View *v = malloc(sizeof(View));
  v->addr = addr;
  v->size = size;
  pthread_mutex_lock(&s_viewsLock);
  v->next = s_views;
  s_views = v;
  pthread_mutex_unlock(&s_viewsLock);
  return addr;
}

int UnmapViewOfFile(void *address)
{
  View *found = NULL;
  pthread_mutex_lock(&s_viewsLock);
  for (View **p = &s_views; *p != NULL; p = &(*p)->next)
  {
    if ((*p)->addr == address)
    {
      found = *p;
      *p = found->next;
      break;
    }
  }
  pthread_mutex_unlock(&s_viewsLock);
  if (found == NULL)
  {
    return 0;
  }
  munmap(found->addr, found->size);
  free(found);
  return 1;
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
  int isNew;
  Handle *h = openNamed("event", name, sizeof(Event), 1, &isNew);
  if (h == NULL)
  {
    return NULL;
  }
  h->event = mmap(NULL, sizeof(Event), PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, 0);
  if (isNew)
  {
    pthread_mutexattr_t ma;
    pthread_condattr_t ca;
    pthread_mutexattr_init(&ma);
    pthread_mutexattr_setpshared(&ma, PTHREAD_PROCESS_SHARED);
    pthread_mutex_init(&h->event->mutex, &ma);
    pthread_condattr_init(&ca);
    pthread_condattr_setpshared(&ca, PTHREAD_PROCESS_SHARED);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&h->event->cond, &ca);
    h->event->manualReset = manualReset;
    h->event->signaled = initialState;
    flock(h->fd, LOCK_SH);
  }
  errno = isNew ? 0 : ERROR_ALREADY_EXISTS;
  return h;
}

void *OpenEvent(unsigned int access, int inherit, const char *name)
{
  int isNew;
  Handle *h = openNamed("event", name, sizeof(Event), 0, &isNew);
  if (h != NULL)
  {
    h->event = mmap(NULL, sizeof(Event), PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, 0);
  }
  return h;
}

int EventModify(void *event, unsigned int operation)
{
  Event *e = ((Handle *)event)->event;
  if (operation != EVENT_SET && operation != EVENT_RESET)
  {
    return 0;
  }
  pthread_mutex_lock(&e->mutex);
  e->signaled = operation == EVENT_SET;
  if (e->signaled)
  {
    if (e->manualReset)
    {
      pthread_cond_broadcast(&e->cond);
    }
    else
    {
      pthread_cond_signal(&e->cond);
    }
  }
  pthread_mutex_unlock(&e->mutex);
  return 1;
}

unsigned int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
  Event *e = ((Handle *)handle)->event;
  struct timespec deadline;
  int rc = 0;
  if (e == NULL)
  {
    return WAIT_FAILED;
  }
  clock_gettime(CLOCK_MONOTONIC, &deadline);
  deadline.tv_sec += milliseconds / 1000;
  deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
  if (deadline.tv_nsec >= 1000000000L)
  {
    deadline.tv_sec++;
    deadline.tv_nsec -= 1000000000L;
  }
  pthread_mutex_lock(&e->mutex);
  while (!e->signaled && rc == 0)
  {
    rc = milliseconds == INFINITE ? pthread_cond_wait(&e->cond, &e->mutex)
                                  : pthread_cond_timedwait(&e->cond, &e->mutex, &deadline);
  }
  int signaled = e->signaled;
  if (signaled && !e->manualReset)
  {
    e->signaled = 0;
  }
  pthread_mutex_unlock(&e->mutex);
  return signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

int CloseHandle(void *handle)
{
  Handle *h = handle;
  if (h->event != NULL)
  {
    munmap(h->event, sizeof(Event));
  }
  /* The last handle removes the name. */
  if (flock(h->fd, LOCK_EX | LOCK_NB) == 0)
  {
    shm_unlink(h->path);
  }
  close(h->fd);
  free(h);
  errno = 0;
  return 1;
}
