/*
 * Declares five updater outcome values, Error among them, numbered from zero.
 */
namespace Galsaria.Core;

public enum UpdaterOutcome { UpToDate, Available, Downloaded, Installed, Error }
