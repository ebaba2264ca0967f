using static System.DateTime;
using DateTime=System.DateTime;
using FileInfo=System.IO.FileInfo;
using Thread=System.Threading.Thread;
using ParameterizedThreadStart=System.Threading.ParameterizedThreadStart;
using System;
public class ProcessOutputReader : ProcessRunner
	{
		Thread errorThread,outputThread;
		public ProcessOutputReader(ZalmeZa.Commands.CommandLineAction action,IRecordHandler handler,string textOption=null,bool flag=false,ProcessSignals.IInterruptHost interruptHost=null,bool secondFlag=true)
			:base(action,handler,textOption,flag,interruptHost,secondFlag)
		{
		}

		public ProcessOutputReader(string command,string arguments,string workingDirectory,
			ZalmeZa.Commands.ModifiedEnvirionment  environment,IRecordHandler handler,string textOption=null,bool flag=false,ProcessSignals.IInterruptHost interruptHost=null)
			:base(command,arguments,workingDirectory,environment,handler,textOption,flag,interruptHost,true)
		{
		}

		protected override void BeginReading()
		{
			outputThread=new Thread(ReadLoop);
		errorThread=new Thread(ReadLoop);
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
					RaiseOutput(context.Channel, line);
				}
				catch
				{
				}
			}
		}

		public override void Flush()
		{
			process.WaitForExit();
			outputThread.Join();
			errorThread.Join();
		}
	}
