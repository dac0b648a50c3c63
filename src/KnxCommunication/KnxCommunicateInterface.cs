namespace KnxCommunication
{
    /// <summary>
    /// 下载完成或出错
    /// </summary>
    public enum CompleteStatus
    {
        /// <summary>
        /// 下载成功完成
        /// </summary>
        Success,

        /// <summary>
        /// 取消下载
        /// </summary>
        Cancel,

        /// <summary>
        /// 下载出错
        /// </summary>
        Error
    }

    /// <summary>
    /// 进度改变事件
    /// </summary>
    public delegate void ProgressChangedHander(ProgressChangedEventArgs e);

    /// <summary>
    /// 下载完成
    /// </summary>
    public delegate void DownloadResultHander(DownloadResultEventArgs e);

    /// <summary>
    /// 通讯接口
    /// </summary>
    public interface IKnxCommunicate
    {
        /// <summary>
        /// 状态改变事件
        /// </summary>
        event ProgressChangedHander ProgressChanged;

        /// <summary>
        /// 下载结果事件
        /// </summary>
        event DownloadResultHander DownloadResult;



        /// <summary>
        /// 获取或者设置下载完成后是否发送重启命令
        /// </summary>
        bool IsSendReset { get; set; }

        /// <summary>
        /// 将文件下载到设备
        /// </summary>
        /// <param name="srcAddress">源设备地址</param>
        /// <param name="dstAddress">底层设备地址</param>
        /// <param name="downloadData">下载文件包数据</param>
        /// <param name="downloadIP">连接IP</param>
        /// <param name="downloadPort">连接端口</param>
        /// <param name="startAddress">下载的起始地址</param>
        void DownloadInfoToDevice(int srcAddress, int dstAddress, byte[] downloadData,
           string downloadIP, int downloadPort, int startAddress);


        /// <summary>
        /// 停止下载
        /// </summary>
        void StopDownload();


    }
}
