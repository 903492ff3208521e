namespace VelraNor.NodeService.Core;

/// <summary>
/// Runs a process with the given input and time limit, and gives back its exit code
/// and output.
/// </summary>
public delegate (int ExitCode, string Output) Runner(ProcessSpec spec, string input, TimeSpan timeout);
