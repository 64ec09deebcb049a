using System;
using System.Text;
using EasyGame;

namespace Backend
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			var context = new ServiceContext();

			// The handler needs the context so a fatal error can stop the run loop and let the
			// host shut down.
			AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			{
				Exception ex = (Exception) e.ExceptionObject;
				// Each exception that wraps another is logged on the way down, so the fatal entry
				// reports only the innermost one.
				while (ex.InnerException != null)
				{
					Log.Error("Error message: {0}\n\tCall Stack:{1}", ex.Message, ex.StackTrace);
					ex = ex.InnerException;
				}

				//发生致命bug
				Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", ex.Message, ex.StackTrace);

				context.Exit();
			};

			PokemonBackend.PokemonDataStorageService pkDataStorage = null;
			try
			{
				Console.InputEncoding = Encoding.UTF8;
				Console.OutputEncoding = Encoding.UTF8;
				System.Threading.Thread.CurrentThread.Name = "Main";

				pkDataStorage = new PokemonBackend.PokemonDataStorageService();
				context.LaunchCmdline(typeof(ICmdLine), pkDataStorage);
				context.Run();

				Log.Info("service exit");
			}
			catch (Exception e)
			{
				Log.Error("service failed. error:{0}\ncall stack:{1}", e.Message, e.StackTrace);
			}
			finally
			{
				// Runs whether Run returns normally or throws.
				pkDataStorage?.Close();
			}
		}
	}
}
