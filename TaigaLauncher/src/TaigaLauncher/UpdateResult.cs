/*
 * Carries the status text shown after an update finishes.
 */
namespace TaigaLauncher;

internal readonly record struct UpdateResult(string Message);
