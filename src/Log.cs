/*
 * Wraps one shared BepInEx log source behind a static method for each severity. One of the start
 * overloads must run before any other call, because every method writes through the stored logger
 * field.
 */
using BepInEx.Logging;

internal static class log {
    private static ManualLogSource logger;

    internal static void start(ManualLogSource logSource) {
        logger = logSource;
    }

    internal static void start(string name) {
        logger = BepInEx.Logging.Logger.CreateLogSource(name);
    }

    internal static void info(object data) {
        logger.LogInfo(data);
    }

    internal static void message(object data) {
        logger.LogMessage(data);
    }

    internal static void warning(object data) {
        logger.LogWarning(data);
    }

    internal static void error(object data) {
        logger.LogError(data);
    }

    internal static void fatal(object data) {
        logger.LogFatal(data);
    }
}
