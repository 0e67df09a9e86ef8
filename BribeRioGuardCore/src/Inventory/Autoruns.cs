/*
 * Enums naming where an autostart entry was found and how its state is graded.
 */
namespace BribeRio.Guard.Core.Inventory;

public enum AutostartSource { RegistryRun, RegistryRunOnce, PolicyRun, StartupFolder, Service, ScheduledTask, Winlogon, Ifeo, AppInit, WmiConsumer }
public enum StateLevel { Good, Attention, Problem, Unknown, Info }
