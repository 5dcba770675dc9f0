using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using QUANOVAN.Soldario.Util;
using QUANOVAN.Soldario.Util.Xml;

namespace QUANOVAN.Soldario.TmsClient.Wraps {
	/// <summary>
	/// <para>Classe de acesso aos objetos COM do CfShare.dll. Porta do sdk de acesso ao DLL implementado em Cfs.cs.</para>
	/// <para>Tambem contem alguns metodos uteis para interacao com o Citrix, alguns inicialmente implementados em:
	/// DevTools.Sources.Util.CitrixClientFolderFns.cs aonde deve ser feita a migracao progressiva </para>
	/// </summary>
	public static class CfShare
	{

		public const Int32 TRS_SRV_STARTING = 0x00000000; 
		public const Int32 TRS_SRV_RUNNING = (TRS_SRV_STARTING + 1);    // Tra_SetServerState(SRV_RUNNING)
		public const Int32 TRS_SRV_STOPPING = (TRS_SRV_STARTING + 2);   // Tra_SetServerState(SRV_STOPPING)

		public const UInt32 CFS_USER_PIPE = 1;
		public const UInt32 CFS_USER_LOCAL = 2;
		public const UInt32 CFS_USER_WINSOCK = 3;

		private const UInt32 NO_ERROR         = 0;
		private const Int32  MAX_PATH		  = 512;

		//---------------- Funcoes do sdk CfShare como falado implementado em Cfs.cs ---------------- 

		#region Acesso direto no dll

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 uxtime();
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 mk_uxtime(Int32 Year, Int32 Month, Int32 Day, Int32 Hour, Int32 Minute, Int32 Second);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern void strac_SetConsoleDebug(Boolean fDebug);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void d_printf([MarshalAs(UnmanagedType.LPStr)]String format);
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void e_printf(String format);
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void m_printf(String format);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void d_printf([MarshalAs(UnmanagedType.LPStr)]String format, UInt32 pArg1, UInt32 pArg2);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern Boolean cfsPmonLocalRegisterProcess(Int32 argc, [In, Out]String[] argv, ref UInt32 phStartEvt, ref UInt32 phStopEvt);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern Boolean strac_AllocServer(ref TRACE_ITEM_STORAGE tis, UInt32 pid, UInt32 ppid, IntPtr name, IntPtr comment);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern void strac_SetServerState(ref TRACE_ITEM_STORAGE tis, UInt32 state);

		//***********************************************************************
		//  cfslz.h  -  Citrix LZ1 compression support
		//***********************************************************************
		//   int cfslzCompress( u8 * InBuf, u32 InLen,
		//                      u8 * OutBuf, u32 * OutLen );
		//
		//   OutBuf is assumed to have at least InLen + InLen/4 + 512 bytes
		//
		//   *OutLen must be set to the size of the OutBuf by the caller
		//   on return its set to the size actually required.
		//
		//   returns
		//   0         OutBuf contains a compressed copy of InBuf, OutLen set
		//             to the size actually used.
		//
		//   other     failure
		//
		//***********************************************************************
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 cfslzCompress(Byte[] InBuf, UInt32 InLen, IntPtr OutBuf, ref UInt32 OutLen);

		//***********************************************************************
		//   int cfslzDecompress( u8 * InBuf, u32 InLen,
		//                        u8 * OutBuf, u32 * OutLen );
		//
		//   OutLen must be initialized by the caller to the size of the OutBuf
		//   if a 0 is passed for OutLen then on return OutLen wont be set and
		//   the only result will be either 0 decompression was ok, or a non-zero
		//   result (error StatusInvalidBufferSize) if OutBuf isnt large enough.
		//   with a non-zero OutLen on return OutLen is adjusted to the size of the
		//   decompressed data
		//
		//   returns
		//   0=success
		//   StatusInvalidBufferSize     if *OutBuf isnt big enough
		//   STATUS_SOME_NOT_MAPPED   if InBuf is invalid
		//
		//***********************************************************************
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 cfslzDecompress(Byte[] InBuf, UInt32 InLen, IntPtr OutBuf, ref UInt32 OutLen);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern UInt32 cfsConnect([MarshalAs(UnmanagedType.LPStr)]String serverName, out Int32 errCode, [MarshalAs(UnmanagedType.LPStr)]StringBuilder errString, UInt32 maxerrs);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 cfsGetConnectionType(UInt32 connid);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 cfsDisconnect(UInt32 connid);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void cfsFreeMemory(IntPtr pmem);

		[DllImport("cfshare.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsDirEnum(UInt32 connid, [MarshalAs(UnmanagedType.LPStr)]String dirname,
			[Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]Char[] buf, UInt32 len, IntPtr perr, IntPtr err_string, UInt32 maxerrs);

		#region cfsFFindItems...

		/// <summary>
		/// Usado para procurar por arquivos incluindo arquivos altamente protegidos. Este API é originalmente usado para procurarmos
		/// por arquivos na pasta compartilhada. (Proxy usa para ver se podemos conectar, SummaryClient e SummaryClientAttach usa para ver qual é a versão no regCitrixClient). 
		/// Se a pasta esta protegida eu uso o cfsFFindItems para captura seus arquivos antes de conseguir seu nome da pasta, posso usar 
		/// cfsFFindItems sem perda de velocidade, sendo necessario apenas da autenticação "do usuario" para ter acesso ao conteudo direto da pasta compartilhada.
		/// cfsFFindItems inclusive é o metodo principal de acesso a arquivos no nosso TMS.
		/// </summary>
		/// <param name="connid">Identificador de conexão que cada uma tem um.</param>
		/// <param name="fname">Caminho e nome do arquivo/diretorio procurado, pode usar * ou *.ext para achar todos os itens na pasta. Esre método é usado para descobrir
		/// se tem itens fazendo uma procura pelo item "raiz".</param>
		/// <param name="errString">Intpir inicialmente zerado que recebera o ponteiro para a string do texto de erro se houve.</param>
		/// <param name="errCode">Codigo do erro para fins de log e diagnostico.</param>
		/// <param name="maxerrs">Numero máximo de erros para reporte (normalmente definir como zero para usar o default).</param>
		/// <returns>Ponteiro para FFindResults ou null.</returns>
		/// <remarks>Retorna uma tabela de hash FFindInfo ordenada.
		/// Baseado em: DevTools,Utility,CitrixDomainComander,Maintance, Proxy Address.cs the ProcQueryIp, VerifyClientSummary, DevToolsTransactionPool</remarks>
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cfsFFindItems(UInt32 connid, String fname, out Int32 errCode, [MarshalAs(UnmanagedType.LPStr)]StringBuilder errString, UInt32 maxerrs);

		#endregion

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsGetDomainInfo(UInt32 connid, [In, Out]ref DOMAIN_INFO_S dis, out Int32 errCode, [MarshalAs(UnmanagedType.LPStr)]StringBuilder errString, UInt32 maxerrs);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern UInt32 cfsGetLocalDomainInfo([In, Out]ref DOMAIN_INFO_S dis);

		//---------------- CfsConfRoot -----------------

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsGetBasePath(UInt32 connid, [MarshalAs(UnmanagedType.LPStr)]StringBuilder path, UInt32 cbPath, out Int32 errCode, [MarshalAs(UnmanagedType.LPStr)]StringBuilder errString, UInt32 maxerrs);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cfsGetConfStringEx([MarshalAs(UnmanagedType.LPStr)]String path, [MarshalAs(UnmanagedType.LPStr)]String section,
			[MarshalAs(UnmanagedType.LPStr)]String key, [MarshalAs(UnmanagedType.LPStr)]String def);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsGetIniString(uint connid, [MarshalAs(UnmanagedType.LPStr)]String path, [MarshalAs(UnmanagedType.LPStr)]String section,
			[MarshalAs(UnmanagedType.LPStr)]String key, [MarshalAs(UnmanagedType.LPStr)]String def, [MarshalAs(UnmanagedType.LPStr)]StringBuilder value, ref UInt32 cbValue,
			out Int32 errCode, [MarshalAs(UnmanagedType.LPStr)]StringBuilder errString, UInt32 maxerrs);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsGetIniString(uint connid, [MarshalAs(UnmanagedType.LPStr)]String path, [MarshalAs(UnmanagedType.LPStr)]String section,
			[MarshalAs(UnmanagedType.LPStr)]String key, [MarshalAs(UnmanagedType.LPStr)]String def, IntPtr value, ref UInt32 cbValue, IntPtr errCode,
			IntPtr errString, UInt32 maxerrs);

		#region cfsFileGet, cfsFilePut

		#region cfsFileGetPropreties

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsFileGetPropreties(UInt32 connid, [MarshalAs(UnmanagedType.LPStr)]String path,
			[In, Out]ref CFS_FILE_PROPERTIES props, IntPtr errCode, IntPtr errString, UInt32 maxerrs);

		#endregion

		#region cfsFileGetTime

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsFileGetTime(UInt32 connid, [MarshalAs(UnmanagedType.LPStr)]String filePath,
		 [In, Out]ref Win32.FILETIME fileTime, out uint errCode, IntPtr errString, UInt32 maxerrs);

		#endregion

		#region cfsFileGet
		
		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsFileGet(
			UInt32 connid, 
			[MarshalAs(UnmanagedType.LPStr)]String remoteFilePath, 
			[MarshalAs(UnmanagedType.LPStr)]String localFilePath, 
			UInt32 timeout, 
			IntPtr filetime,
			out UInt32 errCode, 
			IntPtr errString, 
			UInt32 maxerrs
		);

		#endregion

		#region cfsFilePut

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsFilePut(
			UInt32 connid, 
			[MarshalAs(UnmanagedType.LPStr)]String remoteFilePath, 
			[MarshalAs(UnmanagedType.LPStr)]String localFilePath, 
			UInt32 timeout, 
			out UInt32 errCode, IntPtr errString, 
			UInt32 maxerrs
		);

		#endregion

		#endregion

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void cfsGetUser(IntPtr name, UInt32 nameBufSize, IntPtr pass, UInt32 passBuffSize);

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cfsEditGrab(string machineName, Boolean value, string fname, string username, IntPtr errCode, IntPtr errString, UInt32 maxerrs);




		#region cfsFileDel...

		[DllImport("cfshare.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean cfsFileDelete(UInt32 connid, [MarshalAs(UnmanagedType.LPStr)]String path, IntPtr errCode, IntPtr errString, UInt32 maxerrs);

		#endregion

		#endregion

		#region Funçoes copiadas de cf64.cs e adaptado para o projeto

		/// <summary>
		/// Apenas comprime usando a biblioteca interna, não faz mais nada como verificar
		/// se comprimiu de fato ou conferir o formato header do buffer.
		/// </summary>
		/// <param name="inArr">Array de bytes não comprimido.</param>
		/// <param name="outArr">Array de bytes onde escrever a compactação.</param>
		/// <param name="buffSize">Tamanho do buffer para compactar.</param>
		/// <returns>Retorna true ou false se conseguiu comprimir.</returns>
		public static Boolean TryCompress(Byte[] inArr, out Byte[] outArr, Int32 buffSize = -1) {
			// Default size follows the library rule that the output buffer needs InLen + InLen/4 +
			// 512 bytes. Example: 1000 input bytes gives 1000 + 250 + 512 = 1762.
			if (buffSize <= 0) buffSize = inArr.Length + (inArr.Length / 4) + MAX_PATH;
			outArr = null;

			IntPtr trgBuffer = Marshal.AllocCoTaskMem(buffSize);
			try {
				// trgSize enters as the buffer capacity and comes back as the number of compressed
				// bytes actually written, which is what outArr is sized to.
				UInt32 trgSize = (UInt32)buffSize;
				Int32 result = cfslzCompress(inArr, (UInt32)inArr.Length, trgBuffer, ref trgSize);
				// Any non-zero result is a failure; outArr stays null in that case.
				if (result != 0) return false;

				outArr = new byte[trgSize];
				Marshal.Copy(trgBuffer, outArr, 0, outArr.Length);
				return true;
			}
			finally {
				Marshal.FreeCoTaskMem(trgBuffer);
			}
		}


		/// <summary>
		/// Metodo principal de descompactação. Devemos definir um tamando para o buffer.
		/// O Buffer deve ser suficientemente grande para descompactar, pois quando mandar descompactar um valor
		/// que origina em um buffer maior vai entrar em erro. Pode se definir o originalSize se voce tem informação sobre ele
		/// pois descompactando para um buffer do mesmo tamanho que o original obteremos uma velocidade maior que a observada
		/// no original.
		/// </summary>
		/// <param name="inArr">Buffer de bytes a descompactar</param>
		/// <param name="outArr">Buffer de bytes onde descompactaremos.</param>
		/// <param name="originalSize">Tamanho do array original, ele é conferidos na pratica.</param>
		/// <param name="buffSize">Tamanho do buffer de trabalho, deve ser algo acima do lido no StatusTMS, 8k bytes é um valor bom.</param>
		/// <returns>Retorna true ou false caso nao tenha sido possivel descompactar os dados.</returns>
		public static Boolean TryDecompress(Byte[] inArr, out Byte[] outArr, Int32 originalSize = -1) { return TryDecompress(inArr, out outArr, originalSize, 65536); }

		/// <summary>
		/// Metodo principal de descompactação. Devemos definir um tamando para o buffer.
		/// O Buffer deve ser suficientemente grande para descompactar, pois quando mandar descompactar um valor
		/// que origina em um buffer maior vai entrar em erro. Pode se definir o originalSize se voce tem informação sobre ele
		/// pois descompactando para um buffer do mesmo tamanho que o original obteremos uma velocidade maior que a observada
		/// no original.
		/// </summary>
		/// <param name="inArr">Buffer de bytes a descompactar</param>
		/// <param name="outArr">Buffer de bytes onde descompactaremos.</param>
		/// <param name="originalSize">Tamanho do array original, ele é conferidos na pratica.</param>
		/// <param name="buffSize">Tamanho do buffer de trabalho, deve ser algo acima do lido no StatusTMS, 8k bytes é um valor bom.</param>
		/// <returns>Retorna true ou false caso nao tenha sido possivel descompactar os dados.</returns>
		public static Boolean TryDecompress(Byte[] inArr, out Byte[] outArr, Int32 originalSize, Int32 buffSize) {
			// Despite the "8k" wording, the default buffer is 65536 bytes.
			if (buffSize <= 0) buffSize = 65536; // 8k OS buffer recomended.
			// The buffer must hold at least the expected original size, otherwise the library
			// rejects it for being too small.
			if (originalSize > buffSize) buffSize = originalSize;
			outArr = null;

			IntPtr trgBuffer = Marshal.AllocCoTaskMem(buffSize);
			try {
				// With a known original size only that many bytes are offered to the library, so
				// larger output fails instead of silently succeeding.
				UInt32 trgSize = (UInt32)(originalSize > 0 ? originalSize : buffSize);
				Int32 result = cfslzDecompress(inArr, (UInt32)inArr.Length, trgBuffer, ref trgSize);
				if (result != 0) return false;

				// A decompressed length that differs from the stated original size is treated as a
				// failure.
				if (originalSize > 0) { if (trgSize != originalSize) return false; }

				outArr = new byte[trgSize];
				Marshal.Copy(trgBuffer, outArr, 0, outArr.Length);
				return true;
			}
			finally {
				Marshal.FreeCoTaskMem(trgBuffer);
			}
		}





		/// <summary>
		/// Passo um servidor e ele retorna um identificador de conexão obrigatorio para qualquer acesso a serviços neste servidor.
		/// </summary>
		/// <param name="serverName">Servidor onde estão as informações do citrix.</param>
		/// <returns>Retorna o identificador de conexão.</returns>
		public static UInt32 cfsConnect(String serverName)
		{
			Int32 errCode;

			// A return of zero means the connection failed; no error text is requested because a
			// null buffer and zero length are passed.
			return cfsConnect(serverName, out errCode, null, 0);
		}

		/// <summary>
		/// Passo um servidor e ele retorna um identificador de conexão obrigatorio para qualquer acesso a serviços neste servidor.
		/// </summary>
		/// <param name="serverName">Servidor onde estão as informações do citrix.</param>
		/// <returns>Retorna o identificador de conexão.</returns>
		public static UInt32 cfsConnect(String serverName, out String errString, out Int32 errCode)
		{
			StringBuilder errST = new StringBuilder(MAX_PATH + 1);
			// The library is told the buffer holds MAX_PATH characters while it has one extra,
			// leaving room for the terminator.
			UInt32 retVal = cfsConnect(serverName, out errCode, errST, MAX_PATH);
			errString = errST.ToString();
			return retVal;
		}

		#region cfsDirEnum
		public static List<String> cfsDirEnum(UInt32 connid, String dirname)
		{
			// The buffer length passed to the library must match the array size, 8192, since
			// SizeParamIndex ties them together.
			Char[] buf = new Char[8192];

			// Errors are not requested; on failure the caller only gets null.
			if (false == cfsDirEnum(connid, dirname, buf, 8192, IntPtr.Zero, IntPtr.Zero, 0))
			{
				return null;
			}

			// The library fills the buffer with zero-terminated names ending in an empty name.
			return ParseDoubleZeroTerminated(buf);
		}
		#endregion

		#region cfsFFindItems...

		/// <summary>
		/// Usado para procurar por arquivos incluindo arquivos altamente protegidos. Este API é originalmente usado para procurarmos
		/// por arquivos na pasta compartilhada. (Proxy usa para ver se podemos conectar, SummaryClient e SummaryClientAttach usa para ver qual é a versão no regCitrixClient). 
		/// Se a pasta esta protegida eu uso o cfsFFindItems para captura seus arquivos antes de conseguir seu nome da pasta, posso usar 
		/// cfsFFindItems sem perda de velocidade, sendo necessario apenas da autenticação "do usuario" para ter acesso ao conteudo direto da pasta compartilhada.
		/// cfsFFindItems inclusive é o metodo principal de acesso a arquivos no nosso TMS.
		/// </summary>
		/// <param name="connid">Identificador de conexão que cada uma tem um.</param>
		/// <param name="fname">Caminho e nome do arquivo/diretorio procurado, pode usar * ou *.ext para achar todos os itens na pasta. Esre método é usado para descobrir
		/// se tem itens fazendo uma procura pelo item "raiz".</param>
		/// <param name="errString">Intpir inicialmente zerado que recebera o ponteiro para a string do texto de erro se houve.</param>
		/// <param name="errCode">Codigo do erro para fins de log e diagnostico.</param>
		/// <returns>"Retorna uma tabela de hash FFindInfo ordenada." Se retornar ponteiro nulo é porque a pasta não existe.</returns>
		public static List<FFindInfo> cfsFFindItems(UInt32 connid, String fname, out String errString, out Int32 errCode)
		{
			StringBuilder st = new StringBuilder(MAX_PATH + 1);

			IntPtr ret = cfsFFindItems(connid, fname, out errCode, st, MAX_PATH);
			errString = st.ToString();
			if (ret == IntPtr.Zero) return null;
			try
			{
				FFindResults items = (FFindResults)Marshal.PtrToStructure(ret, typeof(FFindResults));
				// A result with zero items is reported as null, the same as a failed search, so
				// callers cannot tell "folder empty" from "not found" here.
				if (items.count == 0) return null;

				List<FFindInfo> arrs = new List<FFindInfo>();
				// The FFindInfo records sit directly after the FFindResults header in the same
				// native block, so the cursor starts at the header size and advances one record
				// size per item. Example: a 16 byte header and 40 byte records put item 2 at
				// offset 16 + 2*40 = 96.
				IntPtr newret = (IntPtr)((long)ret + Marshal.SizeOf(items));
				for (int i = 0; i < items.count; i++) {
					FFindInfo item = (FFindInfo)Marshal.PtrToStructure(newret, typeof(FFindInfo));
					arrs.Add(item);
					newret = (IntPtr)((long)newret + Marshal.SizeOf(item));
				}
				return arrs;
			}
			finally
			{
				// The whole block, header and records, came from the library, so it is released
				// with cfsFreeMemory and not a Marshal free; the finally also covers the
				// zero-count early return.
				cfsFreeMemory(ret);
			}
		}
		#endregion

		#region Funcoes uteis de alto nivel construida dentro de cf32/64

		/// <summary>
		/// Splits a buffer of names separated by single zeros and ended by a double zero. Example:
		/// "a\0bc\0\0" yields ["a", "bc"]. Returns null when the buffer is empty or holds no names.
		/// </summary>
		private static List<String> ParseDoubleZeroTerminated(Char[] buf)
		{
			if (buf.Length == 0) return null;
			List<String> resList = new List<string>(100);
			Int32 pos = 0;
			while (pos < buf.Length)
			{
				Int32 len = 0;
				for (Int32 i = pos; i < buf.Length; i++)
				{
					if (buf[i] == 0)
					{
						break;
					}
					len++;
				}
				// An empty entry marks the end of the list, so an empty name in the middle also
				// stops parsing.
				if (len == 0)
				{
					break;
				}
				resList.Add(new String(buf, pos, len));
				// Skips past the name and its terminating zero.
				pos = pos + len + 1;
			}
			return (resList.Count > 0 ? resList : null);
		}

		#region cfsGetDomainInfo
		/// <summary>
		/// Verifica se o server em questão é ou não servidor DC, padrão de falha se executado pela intranet podendo não funcionar
		/// se o client estiver parcialmente conectado como pode acontecer com citrix publicado e WIN2003.
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <returns>Retorna as informações sobre o dominio.</returns>
		public static Boolean cfsGetDomainInfo(UInt32 connid, out DOMAIN_INFO_S dis, out String errString, out Int32 errCode) {
			dis = DOMAIN_INFO_S.Create();
			StringBuilder errST = new StringBuilder(MAX_PATH + 1);
			Boolean success = cfsGetDomainInfo(connid, ref dis, out errCode, errST, MAX_PATH);
			errString = errST.ToString();
			return success;
		}

		/// <summary>
		/// Verifica se o server em questão é ou não servidor DC, padrão de falha se executado pela intranet podendo não funcionar
		/// se o client estiver parcialmente conectado como pode acontecer com citrix publicado e WIN2003.
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <returns>Retorna as informações sobre o dominio.</returns>
		public static Boolean TryGetDomainInfo(UInt32 connid, out DOMAIN_INFO_S dis) {
			dis = DOMAIN_INFO_S.Create();
			Int32 errCode;
			// A successful call is not enough; a non-zero AccountDomainError in the returned data
			// is also treated as failure.
			return cfsGetDomainInfo(connid, ref dis, out errCode, null, 0) && dis.AccountDomainError == 0;
		}

		public static Boolean TryGetLocalDomainInfo(out DOMAIN_INFO_S dis)
		{
			dis = DOMAIN_INFO_S.Create();
			UInt32 retVal = cfsGetLocalDomainInfo(ref dis);
			// The local variant returns zero on success, unlike the Boolean remote call, and also
			// checks AccountDomainError.
			return retVal == 0 && dis.AccountDomainError == 0;
		}
		#endregion

		#region cfsGetBasePath
		/// <summary>
		/// Usada para descobrir a raiz da base, eg de Client/Scan/SummaryClient, Client/Scan/SummaryServer podemos auto-construir qualquer caminho.
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <returns>Retorna o caminho "raiz" onde estão os diretorios de instalação das aplicações, não contem o nenhum separador no final.</returns>
		public static String GetBasePath(UInt32 connid)
		{
			StringBuilder path = new StringBuilder(MAX_PATH + 1);
			Int32 errCode;
			if (false == cfsGetBasePath(connid, path, MAX_PATH, out errCode, null, 0))
				return null;
			// Whitespace is trimmed first so trailing separators hidden behind spaces are still
			// found.
			String ret = path.ToString().Trim();

			// All trailing '/' or '\' characters are removed so callers can always append a
			// separator themselves. Example: "C:\base\\" becomes "C:\base".
			Int32 cutBarras = 0;
			for (Int32 i = ret.Length - 1; i >= 0; i--)
			{
				if (ret[i] == '/' || ret[i] == '\\') cutBarras++;
				else break;
			}
			if (cutBarras > 0) ret = ret.Remove(ret.Length - cutBarras);

			return ret;
		}
		#endregion

		#region cfsGetConfStringEX

		/// <summary>
		/// Usado qualquer vez que tentamos checar o valor de uma key no arquivo de configuração eg usado para verificar o valor de QOSTimeout no ProxyAddress.
		/// </summary>
		/// <param name="path">Caminho do arquivo de onde obteremos o valor a ser verificado, esse arquivo deve existir de forma a obter resultado positivo.</param>
		/// <param name="section">Identificador de seção em cfs ela é envelopada em [] não indique os [] caso fosse necessario eles devem ser embutidos aqui.</param>
		/// <param name="key">Key a ser extraida da seção.</param>
		/// <param name="def">Caso de algum problema retorna o valor default aqui utilizado.</param>
		/// <returns>Retorna o valor da key lido como string ANSI, ou null se o dll não devolver nada.</returns>
		/// <remarks>Para acessar seção peço para que mande tudo em um metodo, inclusive o [] porque eu não implementei parser de linha logo não vou
		/// saber onde termina a seção e começa a key da próxima!
		/// Parse reduzido até certo ponto, não suporta IF e comentarios antes de [...].</remarks>
		public static String GetConfStringEx(String path, String section, String key, String def){
			// The returned string is owned by the library and must be released with cfsFreeMemory
			// after copying.
			IntPtr ret = cfsGetConfStringEx(path, section, key, def);
			if (ret == IntPtr.Zero) return null;
			try{
				return Marshal.PtrToStringAnsi(ret);
			}finally{
				cfsFreeMemory(ret);
			}
		}

		#endregion

		#region GetIniString
		/// <summary>
		/// Obtem uma string de um arquivo de configuração (.INI) mais conhecido, porem para locais protegidos não é possivel acessar essa pasta diretamente
		/// devemos utilizar os calls em WinSock disponiveis em cfshare.dll por esse motivo temos os cfsFFindItems, cfsGetIniString,... para checar o estado e ler e
		/// escrever arquivos em locais protegidos.
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="path">Caminho e nome do arquivo .INI.</param>
		/// <param name="section">Seção onde procurar pela key.</param>
		/// <param name="key">Chave procurada.</param>
		/// <param name="def">Valor default caso não ache o valor da chave.</param>
		/// <param name="lenMax">Tamanho maximo do valor lido, se menor ou igual a zero usa MAX_PATH.</param>
		/// <returns>Retorna o valor lido ou null caso algo tenha dado errado.</returns>
		/// <remarks>Foi copiado de cf32/64.cs aonde temos mais metodos desse e permite decidir o tamanho do buffer, falta ser migrado totalmente.
		/// Apenas necessita do framework 2.0, o antigo 1.1 não tinha parametro de out.</remarks>
		public static String GetIniString(UInt32 connid, String path, String section, String key, String def, Int32 lenMax = -1) {
			// A caller limit gets one extra byte for the terminator; the default uses MAX_PATH
			// with no extra byte.
			Int32 bufferSz = (lenMax <= 0 ? MAX_PATH : lenMax + 1);
			UInt32 buffszSz = (UInt32)bufferSz;
			IntPtr buf_p = Marshal.AllocCoTaskMem(bufferSz);
			try {
				// The buffer is zeroed so it reads as an empty string even if the library writes
				// nothing.
				UtilFns.WriteZero(buf_p, bufferSz);

				// The overload taking raw pointers is used so no error code or text is requested.
				if (false == cfsGetIniString(connid, path, section, key, def, buf_p, ref buffszSz, IntPtr.Zero, IntPtr.Zero, 0)) return null;

				return Marshal.PtrToStringAnsi(buf_p);
			}
			finally {
				Marshal.FreeCoTaskMem(buf_p);
			}
		}
		#endregion

		#region cfsInitApp, cfsSAEO
		[DllImport("cfshare.dll")]
		private static extern IntPtr cfsInitApp();

		[DllImport("cfshare.dll")]
		public static extern IntPtr cfsSAEO();

		public static Boolean InitApp(out Boolean isDeveloper)
		{
			isDeveloper = false;
			// A null pointer means the library could not start the application data.
			IntPtr initData = cfsInitApp();
			if (initData == IntPtr.Zero) return false; // Falha na ligação com o CfShare

			CFS_INIT_DATA id = (CFS_INIT_DATA)Marshal.PtrToStructure(initData, typeof(CFS_INIT_DATA));
			if (id == null) return false; // Sem dados de retorno

			// Only structures at version 0x00010002 or later carry the secure pointer block; older
			// ones return true with isDeveloper false.
			if (id.version >= 0x00010002)
			{
				if (id.reserved.Length < 32) return false;

				// Slot 31 of the reserved array holds an address to a CFS_SECURE_POINTERS block;
				// it is only read when the version is at least 0x00010002, and a zero there means
				// no secure block was supplied.
				IntPtr spPtr = (IntPtr)(long)id.reserved[31];
				if (spPtr == IntPtr.Zero) return false;
				// The address comes from native data, so it is probed for the full struct size
				// before PtrToStructure reads from it; a failed probe reports failure instead of
				// faulting.
				if (Win32.IsBadReadPtr(spPtr, (uint)Marshal.SizeOf(typeof(CFS_SECURE_POINTERS)))) return false;

				var sp = (CFS_SECURE_POINTERS)Marshal.PtrToStructure(spPtr, typeof(CFS_SECURE_POINTERS));
				if (sp == null) return false;

				// The developer bit (bit 0) is only honoured while spFlags stays below 0x00010000;
				// larger values leave isDeveloper false even when bit 0 is set.
				if (sp.spFlags < 0x00010000)
					if ((sp.spFlags & 1) != 0)
						isDeveloper = true;
			}

			return true;
		}
		#endregion

		#region cfsFileGetPropreties

		/// <summary>
		/// Returns the library result directly; no error details are collected.
		/// </summary>
		public static Boolean TryGetFilePropreties(UInt32 connid, String path, out CFS_FILE_PROPERTIES props)
		{
			props = CFS_FILE_PROPERTIES.Create();
			return cfsFileGetPropreties(connid, path, ref props, IntPtr.Zero, IntPtr.Zero, 0);
		}

		#endregion

		#region cfsFileGetTime

		/// <summary>
		/// <para>Obtem as propriedades de um arquivo remoto.</para>
		/// <para>é usado no ::AcceptBytes da NetReceiveFtpObject para ver se o arquivo esta newer.
		/// é usado no cfsFileTransfer.CheckIfFileCanBeUploaded para ver se o arquivo pode ser copiado (podemos ver se esta em uso para não mandar!)
		/// e se é newer (apagamos antigo e o novo aparecendo pronto para a copia).
		/// </para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="filePath">Caminho do arquivo que queremoso obter o timestamp.</param>
		/// <param name="fileTime">Timestamp do arquivo com suas def de data.</param>
		/// <param name="errString">String de erro se algo ocorrer.</param>
		/// <param name="errCode">Código do erro caso algo ocorra elimine as causas e tente novamente!</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		private static Boolean TryGetFileTimeCore(UInt32 connid, String filePath, out Win32.FILETIME fileTime, out UInt32 errCode, out String errString, Boolean ignoreErrString)
		{
			// fileTime starts zeroed, so on failure callers receive an all-zero FILETIME.
			fileTime = new Win32.FILETIME();
			errString = null;
			IntPtr errString_p = IntPtr.Zero;
			Int32 maxerrs = 0;

			try
			{
				// Error text is only allocated when wanted; otherwise a null pointer and zero
				// length are passed.
				if (false == ignoreErrString)
				{
					maxerrs = MAX_PATH;
					errString_p = Marshal.AllocCoTaskMem(maxerrs + 1);
					UtilFns.WriteZero(errString_p, maxerrs + 1);
				}
				// errCode is always filled by the library call, even when the error text is
				// skipped.
				Boolean success = cfsFileGetTime(connid, filePath, ref fileTime, out errCode, errString_p, (UInt32)maxerrs);
				if (errString_p != IntPtr.Zero)
					errString = Marshal.PtrToStringAnsi(errString_p);
				return success;
			}
			finally
			{
				if (errString_p != IntPtr.Zero) Marshal.FreeCoTaskMem(errString_p);
			}
		}

		/// <summary>
		/// <para>Obtem as propriedades de um arquivo remoto.</para>
		/// <para>é usado no ::AcceptBytes da NetReceiveFtpObject para ver se o arquivo esta newer.
		/// é usado no cfsFileTransfer.CheckIfFileCanBeUploaded para ver se o arquivo pode ser copiado (podemos ver se esta em uso para não mandar!)
		/// e se é newer (apagamos antigo e o novo aparecendo pronto para a copia).
		/// </para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="filePath">Caminho do arquivo que queremoso obter o timestamp.</param>
		/// <param name="fileTime">Timestamp do arquivo com suas def de data.</param>
		/// <param name="errString">String de erro se algo ocorrer.</param>
		/// <param name="errCode">Código do erro caso algo ocorra elimine as causas e tente novamente!</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryGetFileTime(UInt32 connid, String filePath, out Win32.FILETIME fileTime, out UInt32 errCode, out String errString)
		{
			return TryGetFileTimeCore(connid, filePath, out fileTime, out errCode, out errString, false);
		}


		/// <summary>
		/// <para>Obtem as propriedades de um arquivo remoto.</para>
		/// <para>é usado no ::AcceptBytes da NetReceiveFtpObject para ver se o arquivo esta newer.
		/// é usado no cfsFileTransfer.CheckIfFileCanBeUploaded para ver se o arquivo pode ser copiado (podemos ver se esta em uso para não mandar!)
		/// e se é newer (apagamos antigo e o novo aparecendo pronto para a copia).
		/// </para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="filePath">Caminho do arquivo que queremoso obter o timestamp.</param>
		/// <param name="fileTime">Timestamp do arquivo com suas def de data.</param>
		/// <param name="fileNotFound">Mostra caso o arquivo não foi encontrado no local especificado, isso é util pois a partir
		/// dessa informação deletamos arquivos newer antes de copiar novamente a versão atual, porem temos que ter certeza que o erro
		/// é na verdade arquivo inexistente e não outro erro por isso esse parametro é usado!.</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryGetFileTime(UInt32 connid, String filePath, out Win32.FILETIME fileTime, out Boolean fileNotFound)
		{
			fileNotFound = false;
			UInt32 errCode;
			String errString;

			if (false == TryGetFileTimeCore(connid, filePath, out fileTime, out errCode, out errString, true))
			{
				// Codes 2 and 3 are treated as "file not found" and "path not found"; every other
				// failure leaves fileNotFound false.
				if (
					errCode == 3 ||
					errCode == 2)
					fileNotFound = true;
				return false;
			}

			return true;
		}

		/// <summary>
		/// <para>Obtem as propriedades de um arquivo remoto.</para>
		/// <para>é usado no ::AcceptBytes da NetReceiveFtpObject para ver se o arquivo esta newer.
		/// é usado no cfsFileTransfer.CheckIfFileCanBeUploaded para ver se o arquivo pode ser copiado (podemos ver se esta em uso para não mandar!)
		/// e se é newer (apagamos antigo e o novo aparecendo pronto para a copia).
		/// </para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="filePath">Caminho do arquivo que queremoso obter o timestamp.</param>
		/// <param name="fileTime">Timestamp do arquivo com suas def de data.</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryGetFileTime(UInt32 connid, String filePath, out Win32.FILETIME fileTime)
		{
			UInt32 errCode;
			String errString;

			return TryGetFileTimeCore(connid, filePath, out fileTime, out errCode, out errString, true);
		}
		#endregion

		#region TryGetFile
		/// <summary>
		/// <para>Copia um arquivo de determinado servidor para uma computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho do arquivo que queremos obter.</param>
		/// <param name="localFilePath">Caminho local que queremos guardar o novo arquivo.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		private static Boolean TryGetFileCore(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout, out UInt32 errCode, out String errString, Boolean ignoreErrString)
		{
			// Error text is null when ignoreErrString is true or the buffer was not allocated.
			errString = null;
			IntPtr errString_p = IntPtr.Zero;
			Int32 maxerrs = 0;

			try
			{
				if(false == ignoreErrString) {
					maxerrs = MAX_PATH;
					errString_p = Marshal.AllocCoTaskMem(maxerrs + 1);
					UtilFns.WriteZero(errString_p, maxerrs + 1);
				}
				// No file time is requested, so a null pointer is passed for it.
				Boolean success = cfsFileGet(connid, remoteFilePath, localFilePath, timeout, IntPtr.Zero, out errCode, errString_p, (UInt32)maxerrs);
				if(errString_p != IntPtr.Zero)
					errString = Marshal.PtrToStringAnsi(errString_p);
				return success;
			}
			finally
			{
				if (errString_p != IntPtr.Zero) Marshal.FreeCoTaskMem(errString_p);
			}
		}


		/// <summary>
		/// <para>Copia um arquivo de determinado servidor para uma computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho do arquivo que queremos obter.</param>
		/// <param name="localFilePath">Caminho local que queremos guardar o novo arquivo.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <param name="errString">String de erro se algo ocorrer.</param>
		/// <param name="errCode">Código do erro caso algo ocorra elimine as causas e tente novamente!</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryGetFile(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout, out UInt32 errCode, out String errString)
		{
			return TryGetFileCore(connid, remoteFilePath, localFilePath, timeout, out errCode, out errString, false);
		}

		/// <summary>
		/// <para>Copia um arquivo de determinado servidor para uma computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho do arquivo que queremos obter.</param>
		/// <param name="localFilePath">Caminho local que queremos guardar o novo arquivo.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryGetFile(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout)
		{
			UInt32 errCode;
			String errString;

			return TryGetFileCore(connid, remoteFilePath, localFilePath, timeout, out errCode, out errString, true);
		}
		#endregion

		#region TryPutFile
		/// <summary>
		/// <para>Cria o arquivo no servidor remoto, copiando do computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho remoto onde queremos deixar o arquivo para os clientes.</param>
		/// <param name="localFilePath">Caminho do arquivo que queremos colocar para os clients.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <param name="errString">String de erro se algo ocorrer.</param>
		/// <param name="errCode">Código do erro caso algo ocorra elimine as causas e tente novamente!</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		private static Boolean TryPutFileCore(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout, out UInt32 errCode, out String errString, Boolean ignoreErrString)
		{
			// Same buffer pattern as the download path: an extra byte over maxerrs keeps the text
			// terminated.
			errString = null;
			IntPtr errString_p = IntPtr.Zero;
			Int32 maxerrs = 0;

			try
			{
				if (false == ignoreErrString)
				{
					maxerrs = MAX_PATH;
					errString_p = Marshal.AllocCoTaskMem(maxerrs + 1);
					UtilFns.WriteZero(errString_p, maxerrs + 1);
				}
			
				Boolean success = cfsFilePut(connid, remoteFilePath, localFilePath, timeout, out errCode, errString_p, (UInt32)maxerrs);
				if (errString_p != IntPtr.Zero)
					errString = Marshal.PtrToStringAnsi(errString_p);
				return success;
			}
			finally
			{
				if (errString_p != IntPtr.Zero) Marshal.FreeCoTaskMem(errString_p);
			}
		}

		/// <summary>
		/// <para>Cria o arquivo no servidor remoto, copiando do computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho remoto onde queremos deixar o arquivo para os clientes.</param>
		/// <param name="localFilePath">Caminho do arquivo que queremos colocar para os clients.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <param name="errString">String de erro se algo ocorrer.</param>
		/// <param name="errCode">Código do erro caso algo ocorra elimine as causas e tente novamente!</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryPutFile(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout, out UInt32 errCode, out String errString)
		{
			return TryPutFileCore(connid, remoteFilePath, localFilePath, timeout, out errCode, out errString, false);
		}

		/// <summary>
		/// <para>Cria o arquivo no servidor remoto, copiando do computador local.</para>
		/// </summary>
		/// <param name="connid">Identificador de conexão ao servidor.</param>
		/// <param name="remoteFilePath">Caminho remoto onde queremos deixar o arquivo para os clientes.</param>
		/// <param name="localFilePath">Caminho do arquivo que queremos colocar para os clients.</param>
		/// <param name="timeout">Timeout caso ocorra problemas de comnunicação maximo que aguardaremos para então abortar a operação.</param>
		/// <returns>Retorna true ou false caso tenha sucesso.</returns>
		public static Boolean TryPutFile(UInt32 connid, String remoteFilePath, String localFilePath, UInt32 timeout)
		{
			UInt32 errCode;
			String errString;

			return TryPutFileCore(connid, remoteFilePath, localFilePath, timeout, out errCode, out errString, true);
		}
		#endregion

		/// <summary>
		/// Fills name and, when needPass is true, pass from the library; pass stays null otherwise.
		/// </summary>
		public static void GetUserCore(out String name, out String pass, bool needPass)
		{
			name = null;
			pass = null;

			// 65 byte buffers are offered to the library as 64 bytes so the last byte stays a zero
			// terminator.
			var nameBuff = Marshal.AllocCoTaskMem(65);
			// With no password wanted, a null pointer is passed in place of the password buffer.
			IntPtr passBuff = IntPtr.Zero;
			try
			{
				UtilFns.WriteZero(nameBuff, 65);
				if (needPass)
				{
					passBuff = Marshal.AllocCoTaskMem(65);
					UtilFns.WriteZero(passBuff, 65);
				}

				// The call returns nothing, so a failure shows up only as empty strings from the
				// zeroed buffers.
				cfsGetUser(nameBuff, 64, passBuff, 64);
				name = Marshal.PtrToStringAnsi(nameBuff);
				if (passBuff != IntPtr.Zero) pass = Marshal.PtrToStringAnsi(passBuff);
			}
			finally
			{
				Marshal.FreeCoTaskMem(nameBuff);
				if (passBuff != IntPtr.Zero) Marshal.FreeCoTaskMem(passBuff);
			}
		}

		/// <summary>
		/// Obtem o nome do utilizador que fez a ultima conexão citrix com a máquina, ver este usuario logon no ICA, depois de 
		/// definido não mais para se autenticar a função cfsAuthenticateTicket deixa de definir o usuario.
		/// </summary>
		/// <param name="name">Nome do utilizador.</param>
		/// <param name="pass">Senha utilizada se necessitar de chamada ao cfsAuthenticateTicket.</param>
		public static void GetUser(out String name, out String pass)
		{
			GetUserCore(out name, out pass, true);
		}

		public static String GetUserName()
		{
			String name, pass;
			GetUserCore(out name, out pass, false);
			return name;
		}

		/// <summary>
		/// Releases the grab; any string the library returns is freed without being read.
		/// </summary>
		public static void EditGrabOff(String machineName, String fname, String username)
		{
			IntPtr ret = cfsEditGrab(machineName, false, fname, username, IntPtr.Zero, IntPtr.Zero, 0);
			if (ret != IntPtr.Zero) cfsFreeMemory(ret);
		}

		/// <summary>
		/// Returns the library's client list as an ANSI string, or null when nothing came back; the
		/// native string is freed here.
		/// </summary>
		private static String EditGrab(String machineName, String fname, String username)
		{
			IntPtr ret = cfsEditGrab(machineName, true, fname, username, IntPtr.Zero, IntPtr.Zero, 0);

			try
			{
				if (ret == IntPtr.Zero) return null;
				return Marshal.PtrToStringAnsi(ret);
			}
			finally
			{
				if (ret != IntPtr.Zero) cfsFreeMemory(ret);
			}
		}

		/// <summary>
		/// Asks the library to take the edit grab on fname and reports which other clients still
		/// hold it open.
		/// </summary>
		public static Boolean TryEditGrab(String machineName, String fname, String username, out IList<String> clients)
		{
			clients = null;
			String ret = EditGrab(machineName, fname, username);
			if (false == String.IsNullOrEmpty(ret))
			{
				// Current time in Unix seconds; each client entry carries the time it was saved,
				// compared against this below.
				UInt32 curTime = UnixDateTime.ToUnixDateTime(DateTime.UtcNow).TotalTicks;
				var inuseClients = new List<String>();
				// The library returns lines shaped as "client=time"; empty lines are dropped by
				// the split.
				var clientarray = ret.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (String clientStr in clientarray)
				{
					var kvp = clientStr.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
					if (kvp.Length != 2) // valor invalido/vazio
					{
						continue;
					}

					var saveTime = (UInt32)XmlFns.Parse(kvp[1], 0);
					// The absolute difference is used so a save time slightly ahead of this clock
					// still counts as recent; the cast to long keeps the subtraction from wrapping
					// around as UInt32.
					var diffTime = Math.Abs((long)curTime - (long)saveTime);
					// 86400 / 4 = 21600 seconds, so only entries saved within the last six hours
					// mark a client as holding the file.
					if (diffTime < 86400 / 4) // tempo dentro da faixa de 6 horas
					{
						inuseClients.Add(kvp[0]); // this client have the file in use
					}
				}

				// The result is inverted: true means no client holds the file, false means at
				// least one does and clients lists them.
				if (inuseClients.Count > 0)
				{
					clients = inuseClients;
					return false;
				}
			}

			// A null or empty reply from the library, or one whose entries are all older than six
			// hours, also ends here as "not in use".
			return true;
		}

		/// <summary>
		/// Deletes a remote file; no error details are requested, only success or failure.
		/// </summary>
		public static Boolean TryFileDelete(UInt32 connid, String path) {
			return cfsFileDelete(connid, path, IntPtr.Zero, IntPtr.Zero, 0);
		}

		#endregion
		#endregion
	}
}
