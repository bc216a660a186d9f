/*
 * Generates a gnuplot script. Settings are written first as set commands, then one plot command
 * whose series all read inline data. The data rows are held back and written only after the plot
 * command ends. GnuPlotMemWriter pipes the same script into a gnuplot process and returns what it
 * prints instead of writing a file. Calls must follow that order: Set methods, then StartData and
 * AddData for each series, then a single Flush.
 */
namespace LanteVio
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;

public class GnuPlotWriter
{
	private TextWriter _Writer;
	private List<string> _Data;
	private bool _Flushed = false;
	private bool _DataStarted = false;
	private bool _DataIsOpen = false;

	public enum Axis {x,y};

	public GnuPlotWriter(TextWriter writer)
	{
		_Writer = writer;
		_Data = new List<string>();
	}

	private static string Quote(string text)
	{
		// Gnuplot single-quoted strings escape a quote by doubling it, so "it's" becomes 'it''s',
		// and null becomes ''.
		return "'" + (text ?? "").Replace("'","''") + "'";
	}

	public void Set(string key,string value)
	{
		// Settings must come before the plot command, so any Set after StartData throws.
		if (_DataStarted)
			throw new ApplicationException();

		_Writer.WriteLine("set "+key+" "+value);
	}

	public enum Terminal {svg};
	public enum DataType {time};

	public void SetTerminal(Terminal terminal,Size size)
	{	
		// For Terminal.svg and a Size of 800 by 600, this writes "set terminal svg size 800,600
		// fname '...'".
		Set("terminal","" + terminal.ToString() + " size "+size.Width+","+size.Height + " fname 'Verdana, Helvetica, Arial, sans-serif'");
	}

	public virtual void SetOutput(string fileName)
	{	
		Set ("output", Quote(fileName));
	}

	public void SetXLabel(string xLabel)
	{	
		Set ("xlabel", Quote(xLabel));
	}

	public void SetYLabel(string yLabel)
	{	
		Set ("ylabel", Quote(yLabel));
	}

	public void SetXData(DataType xData)
	{	
		Set ("xdata",xData.ToString());
	}

	public void SetYData(DataType yData)
	{	
		Set ("ydata", yData.ToString());
	}

	public void SetTimeFormat(string format)
	{	
		Set ("timefmt", Quote(format));
	}

	public void SetXFormat(string format)
	{	
		Set ("format x", Quote(format));
	}

	public void SetYFormat(string format)
	{	
		Set ("format y", Quote(format));
	}

	public void StartData(string name)
	{
		// Closes the previous series' buffered rows, so gnuplot knows where each inline block
		// stops.
		if (_DataIsOpen)
			_Data.Add("EOF");

		if (!_DataStarted)
		{
			_Writer.WriteLine("plot \\");
			_DataStarted = true;
		}
		else
		{
			_Writer.WriteLine(",\\");
		}

		_DataIsOpen = true;
		// Each series is an inline '-' source. Two series give "plot \", the first spec, ",\",
		// then the second spec, all one command joined by line continuations.
		_Writer.Write("\t'-' using 1:2 title "+Quote(name)+" with points ps 1.2");
	}

	public void AddData(string key,string value)
	{
		if (!_DataIsOpen)
			throw new ApplicationException();

		// Rows are buffered rather than written, because gnuplot reads inline data only after the
		// whole plot command.
		_Data.Add("\t"+key+"\t"+value);
	}

	public void Flush()
	{
		if (_Flushed)
			throw new ApplicationException();

		if (_DataIsOpen)
			_Data.Add("EOF");

		// Ends the unfinished plot line before the buffered rows follow.
		if (_DataStarted)
			_Writer.WriteLine();

		_Flushed = true;

		foreach (string line in _Data)
			_Writer.WriteLine(line);

		_Writer.Flush();
	}
}

public class GnuPlotMemWriter : GnuPlotWriter
{
	private GnuPlotMemWriter(Process process) : base(process.StandardInput)
	{
		_Process = process;
	}

	public override void SetOutput(string fileName)
	{
		// Output is captured from stdout, so a file output is refused.
		throw new ApplicationException();
	}

	private Process _Process;

	/// <summary>
	/// Closing stdin lets gnuplot finish. Stdout is read before waiting, so large output cannot fill
	/// the pipe and block gnuplot.
	/// </summary>
	public string GetResult()
	{
		Flush();
		_Process.StandardInput.Close();
		string ret = _Process.StandardOutput.ReadToEnd();
		_Process.WaitForExit();
		_Process.Dispose();

		return ret;
	}
	
	public static GnuPlotMemWriter Create()
	{
		ProcessStartInfo psi = new ProcessStartInfo();
		psi.CreateNoWindow = true;
		psi.UseShellExecute = false;
		psi.Arguments = "";
		psi.FileName = "gnuplot";
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardInput = true;
		psi.RedirectStandardError = true;

		Process process = new Process();
		process.StartInfo = psi;
		process.EnableRaisingEvents = true;
		process.Start();
		
		return new GnuPlotMemWriter(process);
	}
}

}
