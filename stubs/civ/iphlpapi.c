/*
 * Stand-in for Windows' iphlpapi.dll on Linux: GetExtendedTcpTable for AF_INET listener rows with
 * their owning process (TCP_TABLE_OWNER_PID_LISTENER), the one table CivTrainer.OwnsTunerPort asks.
 * Rows come from /proc/net/tcp; each socket's owner is the process whose /proc/<pid>/fd holds
 * "socket:[inode]". Mono loads it for [DllImport("iphlpapi.dll")] as libiphlpapi.so:
 *   gcc -shared -fPIC -o libiphlpapi.so iphlpapi.c   and put its folder on LD_LIBRARY_PATH.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define MIB_TCP_STATE_LISTEN 2

typedef struct { unsigned state, localAddr, localPort, remoteAddr, remotePort, owningPid; } Row;

/* The process that holds the socket with this inode, or 0. */
static unsigned owner(unsigned long inode) {
  char wanted[64], path[600], target[64];
  snprintf(wanted, sizeof wanted, "socket:[%lu]", inode);
  DIR *procs = opendir("/proc");
  struct dirent *proc;
  unsigned pid = 0;
  while (!pid && procs && (proc = readdir(procs))) {
    if (proc->d_name[0] < '1' || proc->d_name[0] > '9') continue;
    snprintf(path, sizeof path, "/proc/%s/fd", proc->d_name);
    DIR *fds = opendir(path);
    struct dirent *fd;
    while (!pid && fds && (fd = readdir(fds))) {
      snprintf(path, sizeof path, "/proc/%s/fd/%s", proc->d_name, fd->d_name);
      ssize_t length = readlink(path, target, sizeof target - 1);
      if (length > 0 && (target[length] = 0, strcmp(target, wanted) == 0)) pid = (unsigned)atoi(proc->d_name);
    }
    if (fds) closedir(fds);
  }
  if (procs) closedir(procs);
  return pid;
}

/* Reads up to max listener rows into rows (which may be NULL) and gives how many there are. */
static int listeners(Row *rows, int max) {
  FILE *tcp = fopen("/proc/net/tcp", "r");
  char line[512];
  int count = 0;
  if (!tcp) return 0;
  fgets(line, sizeof line, tcp);
  while (fgets(line, sizeof line, tcp)) {
    unsigned local, port, remote, remotePort, state;
    unsigned long inode;
    if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu", &local, &port, &remote, &remotePort, &state, &inode) != 6
        || state != 0x0A) continue;
    if (rows && count < max) {
      /* /proc prints the address as the raw network-order word; the port in host order. */
      Row row = { MIB_TCP_STATE_LISTEN, local, ((port & 0xFF) << 8) | (port >> 8), remote, 0, owner(inode) };
      rows[count] = row;
    }
    count++;
  }
  fclose(tcp);
  return count;
}

unsigned GetExtendedTcpTable(void *table, int *size, int order, int family, int tableClass, unsigned reserved) {
  (void)order; (void)reserved;
  if (!size || family != 2 || tableClass != 3) return ERROR_INVALID_PARAMETER;
  int needed = 4 + listeners(NULL, 0) * (int)sizeof(Row);
  if (!table || *size < needed) { *size = needed; return ERROR_INSUFFICIENT_BUFFER; }
  int room = (*size - 4) / (int)sizeof(Row), count = listeners((Row *)((char *)table + 4), room);
  /* A listener that opened between the two calls makes the buffer short again. */
  if (count > room) { *size = 4 + count * (int)sizeof(Row); return ERROR_INSUFFICIENT_BUFFER; }
  memcpy(table, &count, 4);
  return 0;
}
