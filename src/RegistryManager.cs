using System;
using System.Security.Principal;
using Microsoft.Win32;
namespace Configuration
{
    /// <summary>
    /// A Status Event delegate
    /// </summary>
    public delegate void StatusEventHandler(string message);
    /// <summary>
    /// A Event Delegate to notify on change
    /// </summary>
    public delegate void ProfilersChangedEventHandler();
    /// <summary>
    /// Enables Administrator to register a profiler via TypeMock Service
    /// </summary>
    public interface IRegistry
    {
        /// <summary>
        /// Name of a certain profiler
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        /// <returns>The name of the profiler</returns>
        string Name(string CLSID);
        /// <summary>
        /// Get the location of the 64-bit profiler dll
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        /// <returns>Location of the 64-bit profiler dll</returns>
        string GetProgramLocation64(string CLSID);
        /// <summary>
        /// Get the location of the 32-bit profiler dll
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        /// <returns>Location of the 32-bit profiler dll</returns>
        string GetProgramLocation32(string CLSID);
        /// <summary>
        /// Sets the Location of the 64-bit profiler
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        /// <param name="location">Location of the profiler dll</param>
        void SetProgramLocation64(string CLSID, string location);
        /// <summary>
        /// Sets the Location of the 32-bit profiler
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        /// <param name="location">Location of the profiler dll</param>
        void SetProgramLocation32(string CLSID, string location);
        /// <summary>
        /// The profiling linker Location
        /// </summary>
        string LinkerProfilerLocation64 { get; }
        /// <summary>
        /// The profiling linker Location
        /// </summary>
        string LinkerProfilerLocation32 { get; }
        /// <summary>
        /// The profiling REset linker Location 64
        /// </summary>
        string LinkerProfilerResetLocation64 { get; set; }
        /// <summary>
        /// The profiling REset linker Location 32
        /// </summary>
        string LinkerProfilerResetLocation32 { get; set; }
        /// <summary>
        /// The profiling reset linker CLSID
        /// </summary>
        string LinkerProfilerResetCLSID64 { get; set; }
        /// <summary>
        /// The profiling reset linker CLSID
        /// </summary>
        string LinkerProfilerResetCLSID32 { get; set; }
        /// <summary>
        /// Disables Profiling
        /// </summary>
        void DisableProfiling();
        /// <summary>
        /// Sets a profiler as the current profiler
        /// </summary>
        /// <param name="clsid">The CLS id of the profiler</param>
        void SetProfiling(string clsid);
        /// <summary>
        /// Sets a list of additional profilers as the current profiler. Only works with profiler that can attach to the current registered one
        /// </summary>
        /// <param name="clsid">Array of cls ids of subsequent profilers</param>
        void SetAdditionalProfiling(string[] clsid);
        /// <summary>
        /// To be used only in direct manipulation
        /// </summary>
        bool DirectProfilingSet(string clsid);
        /// <summary>
        /// Whether the profiler is registered
        /// </summary>
        /// <param name="CLSID">CLSID string of the profiler</param>
        bool Exists(string CLSID);
        /// <summary>
        /// Sets an environmental variable
        /// </summary>
        void SetEnvironment64(int index, string name, string theValue);
        /// <summary>
        /// Sets an environmental variable
        /// </summary>
        void SetEnvironment32(int index, string name, string theValue);
        /// <summary>
        /// Removes X entries from the Environment
        /// </summary>
        /// <param name="maxIndex"></param>
        void RemoveEnvironment64(int maxIndex);
                /// <summary>
        /// Removes X entries from the Environment
        /// </summary>
        /// <param name="maxIndex"></param>
		void RemoveEnvironment32(int maxIndex);
    }
}
