/*
 * Runs recognition in a separate process. The settings are serialized to an XML file beside the
 * source, and CERecognitionExe.exe is started with the source path, that XML path, the process id
 * and the numeric action. Its standard output is watched for a RESULT line. GetOcr and GetBarcode
 * differ only in the settings type they take; both block until the child exits and both hand back
 * the results field that the output handler overwrites.
 */
using System.Collections.Generic;
using System.Diagnostics;
using CEActRecognition;
using CECommon;
using CECommon.Structures;
using System.Linq;
using CEActRecognition.Settings;
using OcrResult = CECommon.Structures.OcrResult;

namespace CEActExtraction;
public class ProcessInitializer
{
  /// <summary>
  /// Emptied at the start of each call, so a run whose output has no RESULT line returns an empty
  /// list, not the one left by an earlier call.
  /// </summary>
  List<string> results = new List<string>();

  public List<string> GetOcr(string srcFile, string outFile, int processId, OcrSettings settings, Actions action)
  {
    results = new List<string>();
    // Profiles are loaded into the settings object before it is written out for the child process.
    settings.LoadProfilesToObject();
    // The XML path is derived from the source path and passed as the second argument; for example,
    // scan.tif gives scan.tif.xml.
    ObjectXmlSerializer.SerializeObjectToFile(settings, srcFile + ".xml");
    using Process processInit = new Process();
    processInit.StartInfo.FileName = "CERecognitionExe.exe";
    processInit.StartInfo.ArgumentList.Add(srcFile);
    processInit.StartInfo.ArgumentList.Add(srcFile + ".xml");
    processInit.StartInfo.ArgumentList.Add(processId.ToString());
    // The action is passed as its numeric enum value, not its name.
    processInit.StartInfo.ArgumentList.Add(((int)action).ToString());
    processInit.StartInfo.UseShellExecute = false;
    processInit.StartInfo.RedirectStandardOutput = true;
    processInit.StartInfo.RedirectStandardError = true;
    processInit.StartInfo.CreateNoWindow = true;
    processInit.OutputDataReceived += process_OutputDataReceived;
    processInit.ErrorDataReceived += process_ErrorDataReceived;

    processInit.Start();
    // Both redirected streams are read asynchronously before waiting, so neither pipe can fill up
    // and stall the child. Lines from stderr are dropped by their handler.
    processInit.BeginErrorReadLine();
    processInit.BeginOutputReadLine();
    // The parameterless WaitForExit also waits for the asynchronous output reads to finish, so any
    // RESULT line has been handled before results is returned.
    processInit.WaitForExit();
    processInit.OutputDataReceived -= process_OutputDataReceived;
    processInit.ErrorDataReceived -= process_ErrorDataReceived;
    // A nonzero exit code throws, and any result already parsed is not returned.
    if (processInit.ExitCode != 0)
      throw new Exception("CERecognitionExe.exe exited with code " + processInit.ExitCode);

    return results;
  }

  public List<string> GetBarcode(string srcFile, int processId, BarcodeSettings settings, Actions action)
  {
    // Follows the same sequence as GetOcr, but with barcode settings and without an output file
    // parameter.
    results = new List<string>();
    settings.LoadProfilesToObject();
    ObjectXmlSerializer.SerializeObjectToFile(settings, srcFile + ".xml");
    using Process processInit = new Process();
    processInit.StartInfo.FileName = "CERecognitionExe.exe";
    processInit.StartInfo.ArgumentList.Add(srcFile);
    processInit.StartInfo.ArgumentList.Add(srcFile + ".xml");
    processInit.StartInfo.ArgumentList.Add(processId.ToString());
    processInit.StartInfo.ArgumentList.Add(((int)action).ToString());
    processInit.StartInfo.UseShellExecute = false;
    processInit.StartInfo.RedirectStandardOutput = true;
    processInit.StartInfo.RedirectStandardError = true;
    processInit.StartInfo.CreateNoWindow = true;
    processInit.OutputDataReceived += process_OutputDataReceived;
    processInit.ErrorDataReceived += process_ErrorDataReceived;

    processInit.Start();
    processInit.BeginErrorReadLine();
    processInit.BeginOutputReadLine();
    processInit.WaitForExit();
    processInit.OutputDataReceived -= process_OutputDataReceived;
    processInit.ErrorDataReceived -= process_ErrorDataReceived;
    if (processInit.ExitCode != 0)
      throw new Exception("CERecognitionExe.exe exited with code " + processInit.ExitCode);

    return results;
  }

  private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
  {
    if (!string.IsNullOrEmpty(e.Data))
    {
      if (e.Data.StartsWith("RESULT:"))
      {
        // Every RESULT line replaces the whole list, so the last one printed wins. For example,
        // RESULT:12|AB becomes ["12", "AB"], while a bare RESULT: gives a list holding one empty
        // string.
        results = e.Data.Replace("RESULT:", "").Split('|').ToList();
      }
    }
  }

  private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
  {
  }
}
