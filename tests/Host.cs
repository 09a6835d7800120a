using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test drives the one InputManager and the one pad folder, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The attached pads: files in a fresh SLIMDX_JOYSTICKS folder, as README.md describes them.
	/// </summary>
	public static class Pads
	{
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "xnremote-tests-" + Guid.NewGuid().ToString("N"));

		static Pads()
		{
			Directory.CreateDirectory(Folder);
			Environment.SetEnvironmentVariable("SLIMDX_JOYSTICKS", Folder);
		}

		/// <summary>
		/// Unplugs every pad, then plugs in the named ones with 12 buttons and one point of view.
		/// </summary>
		public static void Attach(params string[] names)
		{
			foreach (string padFile in Directory.GetFiles(Folder))
				File.Delete(padFile);
			foreach (string name in names)
				Set(name, "");
		}

		public static void Set(string name, string state)
		{
			File.WriteAllText(Path.Combine(Folder, name), "name " + name + "\nbuttons 12\npovs 1\n" + state + "\n");
		}

		public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > milliseconds)
					return false;
				Thread.Sleep(10);
			}
			return true;
		}
	}

	/// <summary>
	/// The one thread that runs Windows Forms here, as a program's main thread does: Mono ends the
	/// loop of Application.Exit on the thread that first used Windows Forms, so every test's windows
	/// are made on this thread, and each test runs its message loop on it in turn.
	/// </summary>
	public sealed class UiThread : IDisposable
	{
		private static readonly BlockingCollection<Action> Loops = new BlockingCollection<Action>();
		private static Control _marshal;

		private ManualResetEvent _ended = new ManualResetEvent(false);

		static UiThread()
		{
			Thread thread = new Thread(() =>
			{
				_marshal = new Control();
				_marshal.CreateControl();
				foreach (Action loop in Loops.GetConsumingEnumerable())
					loop();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Runs start there, then a loop; what start made is disposed once the loop ends.
		/// </summary>
		public UiThread(Func<IDisposable> start)
		{
			ManualResetEvent running = new ManualResetEvent(false);
			Loops.Add(() =>
			{
				// An exception that ends the loop fails the test; the thread goes on to the next.
				try
				{
					using (start())
					{
						running.Set();
						Application.Run();
					}
				}
				finally
				{
					running.Set();
					_ended.Set();
				}
			});
			Assert.True(running.WaitOne(10000), "The message loop did not start.");
		}

		/// <summary>
		/// Runs function in the loop, failing once the loop has not run it for 5 s.
		/// </summary>
		public T Invoke<T>(Func<T> function)
		{
			IAsyncResult call = _marshal.BeginInvoke(function);
			Assert.True(call.AsyncWaitHandle.WaitOne(5000), "The message loop has stopped.");
			return (T)_marshal.EndInvoke(call);
		}

		public void Invoke(Action action)
		{
			Invoke(() =>
			{
				action();
				return 0;
			});
		}

		public bool Join()
		{
			return _ended.WaitOne(5000);
		}

		public void Dispose()
		{
			if (!_ended.WaitOne(0))
			{
				Invoke(() => Application.ExitThread());
				Join();
			}
		}
	}

	/// <summary>
	/// Sends this process's standard output, where the mouse_event stand-in prints, to a file.
	/// </summary>
	public sealed class StandardOutput : IDisposable
	{
		[DllImport("libc")]
		private static extern int dup(int fd);
		[DllImport("libc")]
		private static extern int dup2(int fd, int fd2);
		[DllImport("libc")]
		private static extern int close(int fd);

		private string _file = Path.GetTempFileName();
		private FileStream _stream;
		private int _saved;

		public StandardOutput()
		{
			_stream = new FileStream(_file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			_saved = dup(1);
			dup2((int)_stream.SafeFileHandle.DangerousGetHandle(), 1);
		}

		public string Text
		{
			get
			{
				using (StreamReader reader = new StreamReader(new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					return reader.ReadToEnd();
			}
		}

		public void Dispose()
		{
			dup2(_saved, 1);
			close(_saved);
			_stream.Dispose();
			File.Delete(_file);
		}
	}
}
