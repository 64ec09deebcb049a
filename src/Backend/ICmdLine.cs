/*
 * Declares the command set whose type Program passes to LaunchCmdline along with the data storage
 * service.
 */
using System.Threading.Tasks;

namespace Backend
{
	internal interface ICmdLine
	{
		/// <summary>
		/// Returns a Task, as Launch and LaunchCrossServer do; every other command is synchronous.
		/// </summary>
		Task ConnectServiceManager(string uri, int port, string sessionId);
		Task Launch(string connectionString);
		void save();
		void SaveCrossServerThrone(int cid);
		void PrintProfile();
		void DebugEnable(bool enable);
		void WriteLog(string format);
		void SetLogShow(string log, bool type);
		void LoadWandData();
		/// <summary>
		/// 连接跨服必要的信息
		/// </summary>
		/// <param name="CrossServerConStr">CrossServerConStr 正常跨服的数据库</param>
		/// <param name="UserConStr">UserConStr 跨服之前的玩家数据</param>
		Task LaunchCrossServer(string CrossServerConStr,string UserConStr);
		/// <summary>
		/// 派奖
		/// </summary>
		void SendThroneReward();
		
	}
}
