/*
 * Stand-in for kernel32.dll's CreateProcess, which Mono does not have: BaseServer.StartServer() calls it
 * to start TTK2_Server. It starts lpApplicationName with no arguments and returns non-zero on success;
 * with bInheritHandles false the child's stdin, stdout and stderr are /dev/null, as a Windows child
 * would not inherit them. The other arguments are not used. Mono finds this library through the dllmap
 * in Intel.GALDETRO.Hardware.HardwareDeviceManager.dll.config.
 */
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <sys/wait.h>

extern char **environ;

/* Reaps the child when it ends, so that no finished server stays listed as a process. */
static void *WaitForChild(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

int CreateProcess(const char *lpApplicationName, const char *lpCommandLine, void *lpProcessAttributes,
                  void *lpThreadAttributes, int bInheritHandles, unsigned int dwCreationFlags,
                  void *lpEnvironment, const char *lpCurrentDirectory, void *lpStartupInfo,
                  void *lpProcessInformation)
{
    char *argv[] = { (char *)lpApplicationName, NULL };
    posix_spawn_file_actions_t actions;
    pthread_t waiter;
    pid_t pid;
    int fd, failed;

    posix_spawn_file_actions_init(&actions);
    if (!bInheritHandles)
    {
        for (fd = 0; fd < 3; fd++)
        {
            posix_spawn_file_actions_addopen(&actions, fd, "/dev/null", fd == 0 ? O_RDONLY : O_WRONLY, 0);
        }
    }
    failed = posix_spawn(&pid, lpApplicationName, &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    if (failed)
    {
        return 0;
    }
    if (pthread_create(&waiter, NULL, WaitForChild, (void *)(intptr_t)pid) == 0)
    {
        pthread_detach(waiter);
    }
    return 1;
}
