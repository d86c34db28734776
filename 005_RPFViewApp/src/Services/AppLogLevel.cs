/*
 * Four log severity levels, numbered zero (Info) through three (Fatal).
 */
namespace RPFView.App.Services;

public enum AppLogLevel
{
    Info,
    Warning,
    Error,
    Fatal,
}
