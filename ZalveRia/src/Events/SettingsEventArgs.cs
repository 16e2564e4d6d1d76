/*
 * Wraps a Settings instance as EventArgs; SettingsLoadingCompletedEvent carries it as its payload.
 */
using ZalveRia.Models;
using System;

namespace ZalveRia.Events
{
    public class SettingsEventArgs : EventArgs
    {
        public SettingsEventArgs(Settings settings)
        {
            Settings = settings;
        }

        public Settings Settings { get; set; }
    }
}
