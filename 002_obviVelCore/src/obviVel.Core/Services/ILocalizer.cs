/*
 * Looks up text by key, optionally formatting it with arguments.
 */
namespace obviVel.Core.Services;

public interface ILocalizer
{
    string Get(string key);
    string Get(string key, params object[] args);
}
