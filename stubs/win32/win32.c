/*
 * stubs/win32/win32.c -- STAND-IN for the Windows API, not part of the product.
 *
 * LANBak was written for Windows and P/Invokes kernel32, advapi32, shell32 and user32. This small
 * native library (libwin32stub.so, built into bin/ by stubs/win32/win32.csproj) exports exactly the
 * functions the code declares, with the signatures it declares, so the code runs under Mono on
 * Linux. Mono reaches it through the dllmap entries in each P/Invoking assembly's .config.
 *
 * - Named mutexes, events and file mappings are real and shared between processes: each lives in
 *   POSIX shared memory (/dev/shm/w32-<name>) holding a process-shared robust lock, the object's
 *   state and a futex word that wakes waiters in any process. A named object lasts while some live
 *   process holds a handle or a view of it, as on Windows. Waits honour their timeout; a mutex
 *   whose owning thread ended is abandoned (WAIT_ABANDONED). GetLastError gives ERROR_ALREADY_EXISTS
 *   after creating an object whose name exists.
 * - LocalAlloc returns memory below 4 GB (the code keeps the address in a uint).
 * - Security descriptors: a NULL DACL (allow all) makes a named object usable by every user.
 *   OpenThreadToken gives a token for the process's user (no thread impersonates here), and
 *   AccessCheck walks a descriptor's DACL against that token's well-known groups.
 * - GetDriveType answers for mount points ("/"), QueryPerformanceCounter uses the monotonic clock.
 * - This machine has no shell icons: SHGetFileInfo finds none, DestroyIcon has none to destroy.
 *   ShellExecute "open" hands the document to xdg-open when it is installed.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <linux/futex.h>
#include <linux/magic.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND		2
#define ERROR_ACCESS_DENIED		5
#define ERROR_INVALID_HANDLE		6
#define ERROR_NOT_ENOUGH_MEMORY		8
#define ERROR_INVALID_PARAMETER		87
#define ERROR_ALREADY_EXISTS		183
#define ERROR_NOT_OWNER			288
#define ERROR_INVALID_ADDRESS		487
#define ERROR_NOACCESS			998
#define ERROR_UNKNOWN_REVISION		1305
#define ERROR_INVALID_SECURITY_DESCR	1338
#define ERROR_INVALID_ICON_HANDLE	1414

#define WAIT_OBJECT_0	0
#define WAIT_ABANDONED	0x80
#define WAIT_TIMEOUT	0x102
#define WAIT_FAILED	0xFFFFFFFF
#define INFINITE	0xFFFFFFFF

#define W32_DIR		"/dev/shm"
#define DATAOFF		65536		/* a mapping's data follows its header, page aligned */
#define MAXHOLDERS	128

static __thread DWORD g_dwLastError;

/* ===================================================================== kernel objects */

enum { T_MUTEX = 1, T_EVENT, T_MAPPING, T_TOKEN };

struct shobj {				/* the object itself, in shared memory */
	uint32_t magic, type;
	pthread_mutex_t lock;		/* process-shared, robust */
	uint32_t seq;			/* futex word, bumped on every change a waiter waits for */
	int32_t owner_pid, owner_tid;	/* mutex */
	uint32_t recursion;
	int32_t manual, signaled;	/* event */
	uint64_t size;			/* mapping */
	uint32_t protect;
	struct { int32_t pid, count; } holders[MAXHOLDERS];	/* who holds a named object */
};
#define SHMAGIC 0x4f32334b

struct obj {				/* one reference of this process to an object */
	int type, fd, named, refs;
	struct shobj *sh;
	uid_t uid;			/* token */
	char path[PATH_MAX];
};

struct view { void *addr; size_t len; struct obj *o; struct view *next; };

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;	/* handles, views, allocations */
static struct obj **g_handles;
static int g_nhandles;
static struct view *g_views;

static pid_t my_tid(void) { return (pid_t)syscall(SYS_gettid); }

static int64_t now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static int pid_alive(pid_t pid)
{
	return pid == getpid() || kill(pid, 0) == 0 || errno == EPERM;
}

static int thread_alive(pid_t pid, pid_t tid)
{
	return syscall(SYS_tgkill, pid, tid, 0) == 0 || errno == EPERM;
}

static void sh_lock(struct shobj *s)
{
	if (pthread_mutex_lock(&s->lock) == EOWNERDEAD)
		pthread_mutex_consistent(&s->lock);
}

static void sh_unlock(struct shobj *s) { pthread_mutex_unlock(&s->lock); }

static void sh_wake(struct shobj *s)
{
	syscall(SYS_futex, &s->seq, FUTEX_WAKE, INT_MAX, NULL, NULL, 0);
}

/* Serialises creating, opening and dropping named objects, between threads and processes. */
static int global_lock(void)
{
	int fd = open(W32_DIR "/w32-lock", O_RDWR | O_CREAT | O_CLOEXEC, 0666);
	if (fd >= 0) {
		fchmod(fd, 0666);
		flock(fd, LOCK_EX);
	}
	return fd;
}

static void global_unlock(int fd) { if (fd >= 0) close(fd); }

/* Holders of a named object: drops dead processes, returns whether anyone lives. */
static int holders_alive(struct shobj *s)
{
	int i, alive = 0;
	for (i = 0; i < MAXHOLDERS; i++) {
		if (s->holders[i].pid == 0)
			continue;
		if (s->holders[i].count > 0 && pid_alive(s->holders[i].pid))
			alive = 1;
		else
			s->holders[i].pid = s->holders[i].count = 0;
	}
	return alive;
}

static int hold(struct shobj *s, int delta)
{
	int i, free_slot = -1;
	pid_t me = getpid();
	for (i = 0; i < MAXHOLDERS; i++) {
		if (s->holders[i].pid == me) {
			if ((s->holders[i].count += delta) <= 0)
				s->holders[i].pid = s->holders[i].count = 0;
			return 1;
		}
		if (s->holders[i].pid == 0 && free_slot < 0)
			free_slot = i;
	}
	if (delta <= 0 || free_slot < 0)
		return delta <= 0;
	s->holders[free_slot].pid = me;
	s->holders[free_slot].count = delta;
	return 1;
}

static void sh_init(struct shobj *s, int type)
{
	pthread_mutexattr_t a;
	pthread_mutexattr_init(&a);
	pthread_mutexattr_setpshared(&a, PTHREAD_PROCESS_SHARED);
	pthread_mutexattr_setrobust(&a, PTHREAD_MUTEX_ROBUST);
	pthread_mutex_init(&s->lock, &a);
	pthread_mutexattr_destroy(&a);
	s->type = type;
	s->magic = SHMAGIC;
}

/* Opens (or, with bCreate, creates) the object lpName; NULL names a private one.
 * *pbNew tells whether it was created. On failure sets the last error and returns NULL. */
static struct obj *obj_open(const char *lpName, int type, int bCreate, uint64_t size, mode_t mode, int *pbNew)
{
	struct obj *o = calloc(1, sizeof *o);
	struct shobj *s = MAP_FAILED;
	int lk = -1, fd = -1;
	size_t len = type == T_MAPPING ? DATAOFF + size : sizeof(struct shobj);
	const char *p;
	char *q;

	*pbNew = 0;
	if (!o) {
		g_dwLastError = ERROR_NOT_ENOUGH_MEMORY;
		return NULL;
	}
	o->type = type;
	o->refs = 1;
	o->fd = -1;
	if (!lpName) {
		fd = memfd_create("w32", MFD_CLOEXEC);
		if (fd < 0 || ftruncate(fd, len) != 0)
			goto fail_errno;
		s = mmap(NULL, sizeof *s, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
		if (s == MAP_FAILED)
			goto fail_errno;
		sh_init(s, type);
		s->size = size;
		*pbNew = 1;
		goto done;
	}

	o->named = 1;
	q = o->path + snprintf(o->path, sizeof o->path - 1, W32_DIR "/w32-");
	for (p = lpName; *p && q < o->path + NAME_MAX; p++)
		*q++ = (*p == '/' || *p == '\\') ? '_' : *p;
	*q = 0;

	lk = global_lock();
	fd = open(o->path, O_RDWR | O_CLOEXEC);
	if (fd < 0 && errno != ENOENT)
		goto fail_errno;
	if (fd >= 0) {
		struct stat st;
		if (fstat(fd, &st) == 0 && (size_t)st.st_size >= sizeof *s)
			s = mmap(NULL, sizeof *s, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
		if (s != MAP_FAILED && s->magic == SHMAGIC && holders_alive(s)) {
			if (s->type != (uint32_t)type) {
				g_dwLastError = ERROR_INVALID_HANDLE;
				goto fail;
			}
			hold(s, 1);
			goto done;
		}
		/* left behind by processes that ended: it no longer exists, and is made anew in place */
		if (s != MAP_FAILED)
			munmap(s, sizeof *s);
		s = MAP_FAILED;
		if (!bCreate)
			unlink(o->path);
	}
	if (!bCreate) {
		g_dwLastError = ERROR_FILE_NOT_FOUND;
		goto fail;
	}
	if (fd < 0)
		fd = open(o->path, O_RDWR | O_CREAT | O_EXCL | O_CLOEXEC, mode);
	if (fd < 0)
		goto fail_errno;
	fchmod(fd, mode);
	if (ftruncate(fd, 0) != 0 || ftruncate(fd, len) != 0)
		goto fail_errno;
	s = mmap(NULL, sizeof *s, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
	if (s == MAP_FAILED)
		goto fail_errno;
	sh_init(s, type);
	s->size = size;
	hold(s, 1);
	*pbNew = 1;
done:
	global_unlock(lk);
	o->fd = fd;
	o->sh = s;
	return o;
fail_errno:
	g_dwLastError = errno == EACCES || errno == EPERM ? ERROR_ACCESS_DENIED : ERROR_NOT_ENOUGH_MEMORY;
fail:
	if (s != MAP_FAILED)
		munmap(s, sizeof *s);
	if (fd >= 0)
		close(fd);
	global_unlock(lk);
	free(o);
	return NULL;
}

static void obj_release(struct obj *o)
{
	if (o->named) {
		int lk = global_lock();
		hold(o->sh, -1);
		if (!holders_alive(o->sh))
			unlink(o->path);
		global_unlock(lk);
	}
	if (o->sh)
		munmap(o->sh, sizeof *o->sh);
	if (o->fd >= 0)
		close(o->fd);
	free(o);
}

static void obj_put(struct obj *o)
{
	int last;
	pthread_mutex_lock(&g_lock);
	last = --o->refs == 0;
	pthread_mutex_unlock(&g_lock);
	if (last)
		obj_release(o);
}

/* Handles are small multiples of 4, as on Windows. */
static HANDLE handle_new(struct obj *o)
{
	int i;
	pthread_mutex_lock(&g_lock);
	for (i = 0; i < g_nhandles && g_handles[i]; i++)
		;
	if (i == g_nhandles) {
		struct obj **n = realloc(g_handles, (g_nhandles + 64) * sizeof *n);
		if (!n) {
			pthread_mutex_unlock(&g_lock);
			obj_put(o);
			g_dwLastError = ERROR_NOT_ENOUGH_MEMORY;
			return NULL;
		}
		memset(n + g_nhandles, 0, 64 * sizeof *n);
		g_handles = n;
		g_nhandles += 64;
	}
	g_handles[i] = o;
	pthread_mutex_unlock(&g_lock);
	return (HANDLE)(uintptr_t)((i + 1) * 4);
}

/* The object behind a handle, referenced until obj_put; NULL (ERROR_INVALID_HANDLE) if none of that type. */
static struct obj *handle_get(HANDLE h, int type1, int type2)
{
	uintptr_t v = (uintptr_t)h;
	struct obj *o = NULL;
	pthread_mutex_lock(&g_lock);
	if (v && v % 4 == 0 && v / 4 <= (uintptr_t)g_nhandles) {
		o = g_handles[v / 4 - 1];
		if (o && o->type != type1 && o->type != type2)
			o = NULL;
		if (o)
			o->refs++;
	}
	pthread_mutex_unlock(&g_lock);
	if (!o)
		g_dwLastError = ERROR_INVALID_HANDLE;
	return o;
}

/* ===================================================================== security descriptors */

typedef struct {			/* SECURITY_DESCRIPTOR, absolute form */
	uint8_t Revision, Sbz1;
	uint16_t Control;
	void *Owner, *Group, *Sacl, *Dacl;
} SECURITY_DESCRIPTOR;

typedef struct {
	DWORD nLength;
	SECURITY_DESCRIPTOR *lpSecurityDescriptor;
	BOOL bInheritHandle;
} SECURITY_ATTRIBUTES;

#define SE_DACL_PRESENT		0x0004
#define SE_DACL_DEFAULTED	0x0008
#define SE_SELF_RELATIVE	0x8000

/* A NULL DACL allows everyone; without one a named object is the creating user's. */
static mode_t mode_for(SECURITY_ATTRIBUTES *sa)
{
	SECURITY_DESCRIPTOR *sd = sa ? sa->lpSecurityDescriptor : NULL;
	if (sd && sd->Revision == 1 && !(sd->Control & SE_SELF_RELATIVE)
	    && (sd->Control & SE_DACL_PRESENT) && !sd->Dacl)
		return 0666;
	return 0600;
}

API BOOL InitializeSecurityDescriptor(SECURITY_DESCRIPTOR *pSecurityDescriptor, DWORD dwRevision)
{
	if (dwRevision != 1) {
		g_dwLastError = ERROR_UNKNOWN_REVISION;
		return 0;
	}
	memset(pSecurityDescriptor, 0, sizeof *pSecurityDescriptor);
	pSecurityDescriptor->Revision = 1;
	return 1;
}

API BOOL SetSecurityDescriptorDacl(SECURITY_DESCRIPTOR *pSecurityDescriptor, BOOL bDaclPresent, void *pDacl, BOOL bDaclDefaulted)
{
	SECURITY_DESCRIPTOR *sd = pSecurityDescriptor;
	if (sd->Revision != 1 || (sd->Control & SE_SELF_RELATIVE)) {
		g_dwLastError = ERROR_INVALID_SECURITY_DESCR;
		return 0;
	}
	sd->Control &= ~(SE_DACL_PRESENT | SE_DACL_DEFAULTED);
	sd->Dacl = NULL;
	if (bDaclPresent) {
		sd->Control |= SE_DACL_PRESENT | (bDaclDefaulted ? SE_DACL_DEFAULTED : 0);
		sd->Dacl = pDacl;
	}
	return 1;
}

API HANDLE GetCurrentThread(void)
{
	return (HANDLE)(intptr_t)-2;
}

API BOOL OpenThreadToken(HANDLE ThreadHandle, DWORD DesiredAccess, BOOL OpenAsSelf, HANDLE *TokenHandle)
{
	struct obj *o;
	if (ThreadHandle != GetCurrentThread()) {
		g_dwLastError = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (!TokenHandle || !(o = calloc(1, sizeof *o))) {
		g_dwLastError = TokenHandle ? ERROR_NOT_ENOUGH_MEMORY : ERROR_NOACCESS;
		return 0;
	}
	o->type = T_TOKEN;
	o->refs = 1;
	o->fd = -1;
	o->uid = geteuid();
	*TokenHandle = handle_new(o);
	return *TokenHandle != NULL;
}

typedef struct { DWORD GenericRead, GenericWrite, GenericExecute, GenericAll; } GENERIC_MAPPING;

static DWORD map_generic(DWORD m, const GENERIC_MAPPING *g)
{
	if (m & 0x80000000) m |= g->GenericRead;
	if (m & 0x40000000) m |= g->GenericWrite;
	if (m & 0x20000000) m |= g->GenericExecute;
	if (m & 0x10000000) m |= g->GenericAll;
	return m & 0x0FFFFFFF;
}

/* Does the token hold this SID? Everyone, Authenticated Users, Users; root also SYSTEM and Administrators. */
static int token_has_sid(const struct obj *t, const uint8_t *sid, size_t room)
{
	static const uint8_t everyone[] = { 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
	static const uint8_t authusers[] = { 1, 1, 0, 0, 0, 0, 0, 5, 11, 0, 0, 0 };
	static const uint8_t users[] = { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 0x21, 2, 0, 0 };
	static const uint8_t system[] = { 1, 1, 0, 0, 0, 0, 0, 5, 18, 0, 0, 0 };
	static const uint8_t admins[] = { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 0x20, 2, 0, 0 };
	size_t n;
	if (room < 8 || (n = 8 + 4 * (size_t)sid[1]) > room)
		return 0;
	if ((n == sizeof everyone && !memcmp(sid, everyone, n)) || (n == sizeof authusers && !memcmp(sid, authusers, n))
	    || (n == sizeof users && !memcmp(sid, users, n)))
		return 1;
	return t->uid == 0 && ((n == sizeof system && !memcmp(sid, system, n)) || (n == sizeof admins && !memcmp(sid, admins, n)));
}

API BOOL AccessCheck(uint8_t *pSecurityDescriptor, HANDLE ClientToken, DWORD DesiredAccess, GENERIC_MAPPING *GenericMapping,
	void *PrivilegeSet, DWORD *PrivilegeSetLength, DWORD *GrantedAccess, BOOL *AccessStatus)
{
	const uint8_t *sd = pSecurityDescriptor, *acl = NULL;
	struct obj *t = handle_get(ClientToken, T_TOKEN, T_TOKEN);
	DWORD want, granted = 0, denied = 0;
	uint16_t control;
	if (!t)
		return 0;
	if (!sd || sd[0] != 1) {
		obj_put(t);
		g_dwLastError = ERROR_INVALID_SECURITY_DESCR;
		return 0;
	}
	want = map_generic(DesiredAccess, GenericMapping);
	memcpy(&control, sd + 2, 2);
	if (control & SE_DACL_PRESENT) {
		if (control & SE_SELF_RELATIVE) {
			uint32_t off;
			memcpy(&off, sd + 16, 4);
			acl = off ? sd + off : NULL;
		} else
			memcpy(&acl, sd + 32, sizeof acl);
	}
	if (!acl)
		granted = want;			/* no DACL or a NULL DACL: everyone has every right */
	else {
		uint16_t size, count, i;
		const uint8_t *ace;
		memcpy(&size, acl + 2, 2);
		memcpy(&count, acl + 4, 2);
		for (i = 0, ace = acl + 8; i < count && ace + 8 <= acl + size; i++) {
			uint16_t acesize;
			DWORD mask;
			memcpy(&acesize, ace + 2, 2);
			memcpy(&mask, ace + 4, 4);
			mask = map_generic(mask, GenericMapping);
			if (acesize < 8 || ace + acesize > acl + size)
				break;
			if (!(ace[1] & 0x08) && token_has_sid(t, ace + 8, acesize - 8)) {	/* not INHERIT_ONLY */
				if (ace[0] == 0)		/* ACCESS_ALLOWED */
					granted |= mask & ~denied;
				else if (ace[0] == 1)		/* ACCESS_DENIED */
					denied |= mask & ~granted;
			}
			ace += acesize;
		}
	}
	obj_put(t);
	if (PrivilegeSetLength && *PrivilegeSetLength >= 8 && PrivilegeSet)
		memset(PrivilegeSet, 0, 8);
	*AccessStatus = want && (granted & want) == want;
	*GrantedAccess = *AccessStatus ? want : 0;
	return 1;
}

/* ===================================================================== kernel32 */

API DWORD GetLastError(void)
{
	return g_dwLastError;
}

API HANDLE CreateMutex(SECURITY_ATTRIBUTES *lpMutexAttributes, BOOL bInitialOwner, const char *lpName)
{
	int bNew;
	struct obj *o = obj_open(lpName, T_MUTEX, 1, 0, mode_for(lpMutexAttributes), &bNew);
	if (!o)
		return NULL;
	if (bNew && bInitialOwner) {
		o->sh->owner_pid = getpid();
		o->sh->owner_tid = my_tid();
		o->sh->recursion = 1;
	}
	g_dwLastError = bNew ? 0 : ERROR_ALREADY_EXISTS;
	return handle_new(o);
}

API BOOL ReleaseMutex(HANDLE hMutex)
{
	struct obj *o = handle_get(hMutex, T_MUTEX, T_MUTEX);
	struct shobj *s;
	BOOL ret = 0;
	if (!o)
		return 0;
	s = o->sh;
	sh_lock(s);
	if (s->owner_pid == getpid() && s->owner_tid == my_tid()) {
		if (--s->recursion == 0) {
			s->owner_pid = s->owner_tid = 0;
			s->seq++;
		}
		ret = 1;
	}
	sh_unlock(s);
	if (ret)
		sh_wake(s);
	else
		g_dwLastError = ERROR_NOT_OWNER;
	obj_put(o);
	return ret;
}

API HANDLE CreateEvent(SECURITY_ATTRIBUTES *lpEventAttributes, BOOL bManualReset, BOOL bInitialState, const char *lpName)
{
	int bNew;
	struct obj *o = obj_open(lpName, T_EVENT, 1, 0, mode_for(lpEventAttributes), &bNew);
	if (!o)
		return NULL;
	if (bNew) {
		o->sh->manual = bManualReset != 0;
		o->sh->signaled = bInitialState != 0;
	}
	g_dwLastError = bNew ? 0 : ERROR_ALREADY_EXISTS;
	return handle_new(o);
}

static BOOL event_set(HANDLE hEvent, int signaled)
{
	struct obj *o = handle_get(hEvent, T_EVENT, T_EVENT);
	if (!o)
		return 0;
	sh_lock(o->sh);
	o->sh->signaled = signaled;
	o->sh->seq++;
	sh_unlock(o->sh);
	if (signaled)
		sh_wake(o->sh);
	obj_put(o);
	return 1;
}

API BOOL SetEvent(HANDLE hEvent) { return event_set(hEvent, 1); }

API BOOL ResetEvent(HANDLE hEvent) { return event_set(hEvent, 0); }

API DWORD WaitForSingleObject(HANDLE hHandle, DWORD dwMilliseconds)
{
	struct obj *o = handle_get(hHandle, T_MUTEX, T_EVENT);
	struct shobj *s;
	int64_t deadline = dwMilliseconds == INFINITE ? -1 : now_ms() + dwMilliseconds;
	pid_t pid = getpid(), tid = my_tid();
	DWORD ret;
	if (!o)
		return WAIT_FAILED;
	s = o->sh;
	sh_lock(s);
	for (;;) {
		int64_t left;
		uint32_t seq;
		struct timespec ts;
		if (o->type == T_EVENT) {
			if (s->signaled) {
				if (!s->manual)
					s->signaled = 0;
				ret = WAIT_OBJECT_0;
				break;
			}
		} else if (s->owner_tid == 0 || (s->owner_pid == pid && s->owner_tid == tid)) {
			ret = WAIT_OBJECT_0;
			break;
		} else if (!thread_alive(s->owner_pid, s->owner_tid)) {
			s->recursion = 0;
			ret = WAIT_ABANDONED;
			break;
		}
		left = deadline < 0 ? -1 : deadline - now_ms();
		if (deadline >= 0 && left <= 0) {
			ret = WAIT_TIMEOUT;
			break;
		}
		/* an owner that ends wakes no one: look again now and then */
		if (o->type == T_MUTEX && (left < 0 || left > 100))
			left = 100;
		seq = s->seq;
		sh_unlock(s);
		ts.tv_sec = left / 1000;
		ts.tv_nsec = (left % 1000) * 1000000;
		syscall(SYS_futex, &s->seq, FUTEX_WAIT, seq, left < 0 ? NULL : &ts, NULL, 0);
		sh_lock(s);
	}
	if (o->type == T_MUTEX && ret != WAIT_TIMEOUT) {
		s->owner_pid = pid;
		s->owner_tid = tid;
		s->recursion++;
	}
	sh_unlock(s);
	obj_put(o);
	return ret;
}

API HANDLE CreateFileMapping(uint32_t hFile, SECURITY_ATTRIBUTES *lpAttributes, DWORD flProtect,
	DWORD dwMaximumSizeHigh, DWORD dwMaximumSizeLow, const char *lpName)
{
	uint64_t size = ((uint64_t)dwMaximumSizeHigh << 32) | dwMaximumSizeLow;
	struct obj *o;
	int bNew;
	if (hFile != 0xFFFFFFFF) {		/* only the paging file: no file handles are handed out here */
		g_dwLastError = ERROR_INVALID_HANDLE;
		return NULL;
	}
	if (size == 0 || (flProtect & 0xFF) == 0) {
		g_dwLastError = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	o = obj_open(lpName, T_MAPPING, 1, size, mode_for(lpAttributes), &bNew);
	if (!o)
		return NULL;
	if (bNew)
		o->sh->protect = flProtect & 0xFF;
	g_dwLastError = bNew ? 0 : ERROR_ALREADY_EXISTS;
	return handle_new(o);
}

API HANDLE OpenFileMapping(DWORD dwDesiredAccess, BOOL bInheritHandle, const char *lpName)
{
	struct obj *o;
	int bNew;
	if (!lpName) {
		g_dwLastError = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	o = obj_open(lpName, T_MAPPING, 0, 0, 0, &bNew);
	return o ? handle_new(o) : NULL;
}

#define FILE_MAP_WRITE	0x0002
#define PAGE_READONLY	0x02

API void *MapViewOfFile(HANDLE hFileMappingObject, DWORD dwDesiredAccess, DWORD dwFileOffsetHigh,
	DWORD dwFileOffsetLow, DWORD dwNumberOfBytesToMap)
{
	struct obj *o = handle_get(hFileMappingObject, T_MAPPING, T_MAPPING);
	uint64_t off = ((uint64_t)dwFileOffsetHigh << 32) | dwFileOffsetLow, len;
	int bWrite = (dwDesiredAccess & FILE_MAP_WRITE) != 0;
	struct view *v;
	void *p;
	if (!o)
		return NULL;
	len = dwNumberOfBytesToMap ? dwNumberOfBytesToMap : o->sh->size - off;
	if (off % DATAOFF || off >= o->sh->size) {
		g_dwLastError = ERROR_INVALID_PARAMETER;
		goto fail;
	}
	if (off + len > o->sh->size || (bWrite && o->sh->protect == PAGE_READONLY)) {
		g_dwLastError = ERROR_ACCESS_DENIED;
		goto fail;
	}
	v = malloc(sizeof *v);
	p = mmap(NULL, len, PROT_READ | (bWrite ? PROT_WRITE : 0), MAP_SHARED, o->fd, DATAOFF + off);
	if (!v || p == MAP_FAILED) {
		free(v);
		if (p != MAP_FAILED)
			munmap(p, len);
		g_dwLastError = ERROR_NOT_ENOUGH_MEMORY;
		goto fail;
	}
	v->addr = p;			/* the view keeps the object as the handle's reference did */
	v->len = len;
	v->o = o;
	pthread_mutex_lock(&g_lock);
	v->next = g_views;
	g_views = v;
	pthread_mutex_unlock(&g_lock);
	return p;
fail:
	obj_put(o);
	return NULL;
}

API BOOL UnmapViewOfFile(void *lpBaseAddress)
{
	struct view **pv, *v = NULL;
	pthread_mutex_lock(&g_lock);
	for (pv = &g_views; *pv; pv = &(*pv)->next)
		if ((*pv)->addr == lpBaseAddress) {
			v = *pv;
			*pv = v->next;
			break;
		}
	pthread_mutex_unlock(&g_lock);
	if (!v) {
		g_dwLastError = ERROR_INVALID_ADDRESS;
		return 0;
	}
	munmap(v->addr, v->len);
	obj_put(v->o);
	free(v);
	return 1;
}

API BOOL CloseHandle(HANDLE hObject)
{
	uintptr_t v = (uintptr_t)hObject;
	struct obj *o = NULL;
	if (hObject == GetCurrentThread() || v == (uintptr_t)-1)	/* pseudo handles */
		return 1;
	pthread_mutex_lock(&g_lock);
	if (v && v % 4 == 0 && v / 4 <= (uintptr_t)g_nhandles) {
		o = g_handles[v / 4 - 1];
		g_handles[v / 4 - 1] = NULL;
	}
	pthread_mutex_unlock(&g_lock);
	if (!o) {
		g_dwLastError = ERROR_INVALID_HANDLE;
		return 0;
	}
	obj_put(o);
	return 1;
}

/* LocalAlloc's address must fit the uint the code keeps it in: memory below 4 GB. */
struct lalloc { uint32_t addr; size_t len; struct lalloc *next; };
static struct lalloc *g_allocs;

API uint32_t LocalAlloc(uint32_t uFlags, uint32_t uBytes)
{
	size_t len = uBytes ? uBytes : 1;
	struct lalloc *a = malloc(sizeof *a);
	void *p;
#ifdef MAP_32BIT
	p = mmap(NULL, len, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
	p = mmap((void *)0x10000000, len, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
	if (p != MAP_FAILED && (uintptr_t)p + len > 0xFFFFFFFFu) {
		munmap(p, len);
		p = MAP_FAILED;
	}
#endif
	if (!a || p == MAP_FAILED) {		/* fresh pages are zeroed, as LMEM_ZEROINIT asks */
		free(a);
		g_dwLastError = ERROR_NOT_ENOUGH_MEMORY;
		return 0;
	}
	a->addr = (uint32_t)(uintptr_t)p;
	a->len = len;
	pthread_mutex_lock(&g_lock);
	a->next = g_allocs;
	g_allocs = a;
	pthread_mutex_unlock(&g_lock);
	return a->addr;
}

API uint32_t LocalFree(void *hMem)
{
	struct lalloc **pa, *a = NULL;
	if (!hMem)
		return 0;
	pthread_mutex_lock(&g_lock);
	for (pa = &g_allocs; *pa; pa = &(*pa)->next)
		if ((uintptr_t)(*pa)->addr == (uintptr_t)hMem) {
			a = *pa;
			*pa = a->next;
			break;
		}
	pthread_mutex_unlock(&g_lock);
	if (!a) {
		g_dwLastError = ERROR_INVALID_HANDLE;
		return (uint32_t)(uintptr_t)hMem;
	}
	munmap((void *)(uintptr_t)a->addr, a->len);
	free(a);
	return 0;
}

#define DRIVE_NO_ROOT_DIR	1
#define DRIVE_FIXED		3
#define DRIVE_REMOTE		4
#define DRIVE_CDROM		5
#define DRIVE_RAMDISK		6

/* A root here is a mount point, "/" first of all; its file system tells the kind. */
API DWORD GetDriveType(const char *szRootPath)
{
	const char *path = szRootPath && *szRootPath ? szRootPath : "/";
	char parent[PATH_MAX];
	struct stat st, pst;
	struct statfs fs;
	snprintf(parent, sizeof parent, "%s/..", path);
	if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode) || stat(parent, &pst) != 0 || statfs(path, &fs) != 0)
		return DRIVE_NO_ROOT_DIR;
	if (st.st_dev == pst.st_dev && st.st_ino != pst.st_ino)
		return DRIVE_NO_ROOT_DIR;
	switch ((unsigned long)fs.f_type) {
	case TMPFS_MAGIC: case RAMFS_MAGIC:
		return DRIVE_RAMDISK;
	case NFS_SUPER_MAGIC: case SMB_SUPER_MAGIC: case 0xFF534D42UL /* cifs */: case 0xFE534D42UL /* smb2 */:
		return DRIVE_REMOTE;
	case ISOFS_SUPER_MAGIC: case 0x15013346UL /* udf */:
		return DRIVE_CDROM;
	default:
		return DRIVE_FIXED;
	}
}

API BOOL QueryPerformanceCounter(int64_t *lpPerformanceCount)
{
	struct timespec ts;
	if (!lpPerformanceCount) {
		g_dwLastError = ERROR_NOACCESS;
		return 0;
	}
	clock_gettime(CLOCK_MONOTONIC, &ts);
	*lpPerformanceCount = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
	return 1;
}

API BOOL QueryPerformanceFrequency(int64_t *lpFrequency)
{
	if (!lpFrequency) {
		g_dwLastError = ERROR_NOACCESS;
		return 0;
	}
	*lpFrequency = 1000000000;
	return 1;
}

/* ===================================================================== shell32, user32 */

#define SHGFI_ICON		0x100
#define SHGFI_USEFILEATTRIBUTES	0x10

/* No shell icons on this machine: a request for one finds none (0, hIcon NULL). */
API void *SHGetFileInfo(const char *pszPath, DWORD dwFileAttributes, void *psfi, DWORD cbFileInfo, DWORD uFlags)
{
	if (psfi && cbFileInfo >= sizeof(void *))
		*(void **)psfi = NULL;
	if (!pszPath || (!(uFlags & SHGFI_USEFILEATTRIBUTES) && access(pszPath, F_OK) != 0))
		return NULL;
	return (uFlags & SHGFI_ICON) ? NULL : (void *)1;
}

API BOOL DestroyIcon(HANDLE hIcon)
{
	g_dwLastError = ERROR_INVALID_ICON_HANDLE;	/* none was ever handed out */
	return 0;
}

#define SE_ERR_NOASSOC	31

/* Opens a document with the desktop's xdg-open, as "open" does on Windows. Returns > 32 on success. */
API void *ShellExecute(void *hwnd, const char *szOperation, const char *szFile, const char *szParameters,
	const char *szDir, int nShowCmd)
{
	char prog[PATH_MAX];
	const char *path = getenv("PATH"), *e;
	pid_t pid;
	int found = 0;
	if (!szFile || !*szFile || (szFile[0] == '/' && access(szFile, F_OK) != 0))
		return (void *)ERROR_FILE_NOT_FOUND;
	if (szOperation && *szOperation && strcmp(szOperation, "open") != 0 && strcmp(szOperation, "explore") != 0)
		return (void *)SE_ERR_NOASSOC;
	for (path = path ? path : "/usr/bin:/bin"; !found && *path; path = *e ? e + 1 : e) {
		e = strchrnul(path, ':');
		snprintf(prog, sizeof prog, "%.*s/xdg-open", (int)(e - path), path);
		found = access(prog, X_OK) == 0;
	}
	if (!found)
		return (void *)SE_ERR_NOASSOC;
	pid = fork();
	if (pid < 0)
		return (void *)ERROR_NOT_ENOUGH_MEMORY;
	if (pid == 0) {			/* detach the opener so nothing waits for it */
		if (fork() == 0) {
			int fd = open("/dev/null", O_RDWR);
			setsid();
			dup2(fd, 0); dup2(fd, 1); dup2(fd, 2);
			if (szDir && *szDir && chdir(szDir) != 0)
				_exit(127);
			execl(prog, "xdg-open", szFile, (char *)NULL);
		}
		_exit(127);
	}
	waitpid(pid, NULL, 0);
	return (void *)42;
}
