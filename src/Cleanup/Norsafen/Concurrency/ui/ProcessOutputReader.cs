using static System.DateTime;
using DateTime=System.DateTime;
using FileInfo=System.IO.FileInfo;
using Thread=System.Threading.Thread;
using ParameterizedThreadStart=System.Threading.ParameterizedThreadStart;
using System;
public class ProcessOutputReader : ProcessRunner
	{
		Thread errorThread,outputThread;
		public ProcessOutputReader(ZalmeZa.Commands.CommandLineAction action,IRecordHandler handler,string breakWrapperPath=null,bool useCtrlBreak=false,ProcessSignals.IInterruptHost interruptHost=null,bool start=true)
			:base(action,handler,breakWrapperPath,useCtrlBreak,interruptHost,start)
		{
		}

		public ProcessOutputReader(string command,string arguments,string workingDirectory,
			ZalmeZa.Commands.ModifiedEnvirionment  environment,IRecordHandler handler,string breakWrapperPath=null,bool useCtrlBreak=false,ProcessSignals.IInterruptHost interruptHost=null)
			:base(command,arguments,workingDirectory,environment,handler,breakWrapperPath,useCtrlBreak,interruptHost,true)
		{
		}

		protected override void BeginReading()
		{
			// Each stream is read on its own thread, so a full pipe on one cannot stall the
			// process while the other is being read.
			outputThread=new Thread(ReadLoop);
		errorThread=new Thread(ReadLoop);
			// Standard output is tagged Backward and standard error Forward.
			outputThread.Start(new StreamReaderContext(){Reader=process.StandardOutput,Channel=Direction2.Backward});
			errorThread.Start(new StreamReaderContext(){Reader= process.StandardError,Channel=Direction2.Forward});
		}

		class StreamReaderContext
		{
			public System.IO.StreamReader Reader;
public Direction2 Channel;
		}
		
		
		void ReadLoop(object state)
		{
StreamReaderContext context=(StreamReaderContext)state;
			while (!context.Reader.EndOfStream)
			{
var line = context.Reader.ReadLine();
				if (line == null)
					break;

				try
				{
					// Handler exceptions are swallowed so one failing line does not stop the loop
					// and leave the pipe undrained.
					RaiseOutput(context.Channel, line);
				}
				catch
				{
				}
			}
		}

		public override void Flush()
		{
			// This waits for exit and then joins both readers, so every line has been raised
			// before Flush returns. BeginReading must have run first, or the threads are null.
			process.WaitForExit();
			outputThread.Join();
			errorThread.Join();
		}
	}
