/* Stand-in for MetaTrader 5's terminal64.exe: a process named terminal64 that runs from the
 * terminal stand-in's install folder (stubs/mt5 copies it there and starts it) until it is
 * killed, so that Process.GetProcessesByName("terminal64") and MainModule.FileName find it.
 * Build: gcc -o terminal64 terminal64.c */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
