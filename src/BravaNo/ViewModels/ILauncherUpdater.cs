/*
 * Declares one settable, nullable Action property, CloseUpdater, for implementers to expose.
 */
using System;

namespace BravaNo.ViewModels
{
    public interface ILauncherUpdater
    {
        Action? CloseUpdater { get; set; }
    }
}
