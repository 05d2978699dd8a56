/*
 * Builds the TableGIS ribbon tab for an Excel-DNA add-in and answers every callback its XML names.
 * GetCustomUI supplies a fixed layout, and BuildCustomUI splices per-category market groups in
 * front of the 功能市场 group and adds getVisible hooks. As a result, visibility follows MarketConfig
 * and the features loaded by DynFeatureLoader. The static IRibbonUI handle is the shared state:
 * OnLoad or the first click stores it, and later market or update changes invalidate through it,
 * so Office re-queries labels, images, visibility and menu content. OnAction is the one click
 * entry: it maps user-group and dyn_ ids to feature ids, checks the license and dispatches by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using NorleRix.License;
using NorleRix.Market;
using NorleRix.Features;

namespace NorleRix
{
    /// <summary>
    /// Office finds the callbacks named in the XML (OnLoad, OnAction, OnGetVisible, OnGetImage and
    /// the rest) by name on this object through COM. These public instance methods must therefore
    /// keep their exact names and signatures.
    /// </summary>
    [ComVisible(true)]
    public class TableGisRibbon : ExcelRibbon
    {
        /// <summary>
        /// Ribbon handle shared by all callbacks and static helpers. It stays null until OnLoad
        /// runs or CacheRibbonUI recovers it from a clicked control, which is why every use goes
        /// through ?. inside a try.
        /// </summary>
        private static IRibbonUI _ribbonUI;

        /// <summary>动态功能组槽位数（与 XML 中 grpDyn1..8 一致）</summary>
        private const int DynSlotCount = 8;

        /// <summary>
        /// Office calls this once through the customUI onLoad attribute. It keeps the handle and
        /// defers the rest with ExcelAsyncUtil.QueueAsMacro, which runs each delegate later on
        /// Excel's main thread in a macro context rather than inside the load callback.
        /// </summary>
        public void OnLoad(IRibbonUI ribbonUI)
        {
            // Stored first so the queued actions below and any later Invalidate can use it.
            _ribbonUI = ribbonUI;
            // 找不到任何端/版本文件也照样检查：首次启动就知道有没有新版可用
            try
            {
                // A LastCheck of 0 means no update check has run in this session. After CheckSync
                // the button is invalidated, so OnGetLabel and OnGetImage re-read
                // UpdateIconState.HasUpdate.
                if (UpdateIconState.LastCheck == 0)
                {
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        UpdateIconState.CheckSync("excel");
                        InvalidateUpdateButton();
                    });
                }
                // The tab-id provider is registered before Init runs, so Init already sees it.
                // After Init, a full Invalidate makes Office ask OnDynGroupVisible and the other
                // dynamic callbacks again, because the eight dynamic slots are fixed in the XML
                // and only their visibility, labels and content can change.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // 动态功能从这里才注入 Excel/WPS 的 UI 上下文
                    Features.DynFeatureLoader.SetTabIdsProvider(() =>
                    {
                        // Reading MarketConfig.Added inside the lambda gives the loader the value
                        // current at the time it asks; an exception while reading yields null.
                        try { return Market.MarketConfig.Added; } catch { return null; }
                    });
                    Features.DynFeatureLoader.Init();
                    // 动态功能组 XML 已固定（8 个槽位），新功能包落盘后刷新可见性
                    try { _ribbonUI?.Invalidate(); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Minimal IRibbonControl that OnAction and RunFromMarket build to re-enter OnAction with a
        /// chosen id. Only Id and Context are ever set, and Tag and Label stay null, so code on the
        /// OnAction path should read only Id and Context from it.
        /// </summary>
        private class IdControl : IRibbonControl
        {
            public string Id { get; set; }
            public string Tag { get; set; }
            public string Label { get; set; }
            public object Context { get; set; }
        }

        /// <summary>
        /// Ids that OnAction runs without checking LicenseManager.IsLicensed, so activation,
        /// feedback and the updater stay reachable for unlicensed users. dyn_ features return
        /// before that check, so they never consult it either.
        /// </summary>
        private static readonly HashSet<string> NO_LICENSE_NEEDED = new HashSet<string>
        {
            "btnActivate", "btnContactFeedback", "btnUpdate"
        };

        /// <summary>不注入 getVisible、始终显示的控件</summary>
        private static readonly HashSet<string> AlwaysVisible = new HashSet<string>
        {
            "btnMarket", "btnUpdate", "grpMarket", "grpUpdate",
            "grpDyn1", "grpDyn2", "grpDyn3", "grpDyn4", "grpDyn5", "grpDyn6", "grpDyn7", "grpDyn8"
        };

        /// <summary>
        /// Called at the start of OnAction. If OnLoad never stored a handle, it reads a public
        /// Ribbon property from the control by reflection; a missing property or a value that is
        /// not an IRibbonUI leaves the field null. Each part has its own try, so a failure in one
        /// does not skip the other.
        /// </summary>
        private static void CacheRibbonUI(IRibbonControl control)
        {
            try
            {
                if (_ribbonUI == null)
                {
                    var prop = control.GetType().GetProperty("Ribbon");
                    if (prop != null)
                    {
                        _ribbonUI = prop.GetValue(control) as IRibbonUI;
                    }
                }
            }
            catch { }
            // 尚未检查过更新时，首次点击控件时同步检查一次
            try
            {
                // Unlike the OnLoad path, this check runs synchronously on the click, so the
                // clicked action waits for it. It runs only while LastCheck is still 0.
                if (UpdateIconState.LastCheck == 0)
                {
                    UpdateIconState.CheckSync("excel");
                    InvalidateUpdateButton();
                }
            }
            catch { }
        }

        /// <summary>
        /// Public so code outside the ribbon can refresh the update button after changing
        /// UpdateIconState. InvalidateControl makes Office call getLabel and getImage for btnUpdate
        /// again. Does nothing while no handle is stored.
        /// </summary>
        public static void InvalidateUpdateButton()
        {
            try { _ribbonUI?.InvalidateControl("btnUpdate"); } catch { }
        }

        /// <summary>
        /// Excel-DNA calls this to obtain the ribbon XML; RibbonID is ignored and the same tab is
        /// returned for every request. Invalidate only re-runs callbacks and does not fetch this
        /// XML again, so the grpMkt_ groups spliced in here do not change when the market changes.
        /// </summary>
        public override string GetCustomUI(string RibbonID)
        {
            // The markup keeps two shapes that later code depends on. Every button, menu and group
            // opens with its id as the first attribute in single quotes, which InjectVisibility's
            // regexes require. The comment beginning <!-- H. 功能市场组 is the splice anchor
            // BuildCustomUI searches for. btnUpdate has no label attribute because its text comes
            // from getLabel. The grpDyn groups carry their own getVisible and are in
            // AlwaysVisible, so no second getVisible is added to them.
            return BuildCustomUI(@"
<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
  <ribbon>
    <tabs>
      <tab id='tabTableGIS' label='TableGIS'>
        <!-- A. 我的分组（最左，放最前面）：用户分组/种子分组（谷歌跳转、奥维跳转、QGIS跳转）
             在这里渲染为下拉菜单，与「我的」里的分组磁贴一一对应；
             8 个槽位对应 MarketConfig.MaxGroups，按 order 中分组的出现顺序绑定，空槽隐藏 -->
        <group id='grpUserGroups' label='我的分组'>
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp1' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp2' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp3' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp4' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp5' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp6' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp7' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
          <dynamicMenu getVisible='OnGetVisible' id='menuUserGrp8' size='large' getContent='OnGroupContent' getLabel='OnGroupLabel' getImage='OnGetImage' />
        </group>

        <!-- G. 动态功能组：服务器下发的功能（DynFeatureLoader），严格按功能包二级分类分组。
             RibbonX 不能运行时增删组，预置 8 个槽位：grpDyn{k} 依次绑定已装功能里
             第 k 个出现的分类；组名=分类中文名，组图标=该分类第一个功能的图标 -->
        <group id='grpDyn1' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn1' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn2' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn2' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn3' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn3' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn4' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn4' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn5' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn5' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn6' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn6' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn7' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn7' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>
        <group id='grpDyn8' getVisible='OnDynGroupVisible' getLabel='OnDynGroupLabel'>
          <dynamicMenu id='menuDyn8' size='large' getContent='OnDynContent' getLabel='OnDynLabel' getImage='OnGetImage' />
        </group>

        <!-- F. 独立工具组 -->
        <group id='grpStandaloneTools' label='独立工具'>
          <button id='btnBatchKml' label='批量KML' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='批量KML生成工具'
                  supertip='打开独立的批量KML生成工具窗口，支持导入CSV/Excel文件批量生成路测KML轨迹文件' />
          <button id='btnGeoTools' label='匹配工具' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='地理数据匹配工具'
                  supertip='打开独立的地理数据匹配工具，支持两点距离计算、最近站点匹配、聚类分析等功能。&#13;&#10;&#13;&#10;可将两个表格的数据按地理位置关联合并' />
          <button id='btnAzimuthCompass' label='方位角罗盘' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='屏幕方位角罗盘'
                  supertip='打开悬浮方位角罗盘工具，实时显示鼠标相对于罗盘中心的方位角度。&#13;&#10;&#13;&#10;可拖拽移动、滚轮缩放、右键菜单自定义颜色和透明度' />
          <button id='btnTelecomTools' label='通信工具' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='通信工程计算工具'
                  supertip='打开通信工程计算工具，支持频段计算、下倾角计算、功率换算、基站参数、速率计算、楼宇穿透等功能' />
          <button id='btnAoiTools' label='AOI边界' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='AOI边界提取工具'
                  supertip='按地区名搜索AOI边界并生成KML，支持单次/批量。&#13;&#10;&#13;&#10;未激活用户 20 次额度，激活后 100 次，额度用完联系管理员增加' />
          <button id='btnStr2LonLat' label='地址经纬度互转' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='地址经纬度互转'
                  supertip='批量地址与经纬度互相转换：地址→经纬度（地理编码）、经纬度→地址（逆地理）。&#13;&#10;&#13;&#10;支持高德/百度 API，双栏对照、逐行回填。首次使用点「设置」填入 API Key，保存在本机' />
        </group>

        <!-- C. 距离方位角组 -->
        <group id='grpCoordCalc' label='距离方位角'>
          <button id='distance_cell' label='距离方位角' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='计算两点距离和方位角'
                  supertip='选中包含起点和终点经纬度的行，计算两点之间的距离（米）和方位角（度）。&#13;&#10;&#13;&#10;结果自动复制到剪贴板' />
        </group>

        <!-- D. 提取唯一值组 -->
        <group id='grpUnique' label='提取唯一值'>
          <button id='btnUniqueValue' label='唯一值提取' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='提取唯一值'
                  supertip='从选中的单元格区域中提取不重复的唯一值，结果复制到剪贴板。&#13;&#10;&#13;&#10;适用于去重统计、数据清洗等场景' />
        </group>

        <!-- E. 海拔查询组 -->
        <group id='grpElevation' label='海拔查询'>
          <button id='btnElevation' label='海拔查询' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='批量查询海拔高程'
                  supertip='选中经度和纬度两列数据，批量查询对应位置的海拔高度（米）。&#13;&#10;&#13;&#10;数据源：Open-Meteo SRTM 90m精度，结果自动复制到剪贴板' />
        </group>

        <!-- F. 通信计算组 -->
        <group id='grpTelecomCalc' label='通信计算'>
          <menu id='menuUnitConvert' label='单位转换' size='large' getImage='OnGetImage'
                screentip='单位转换工具'
                supertip='功率、进制、速率单位之间的互相转换。&#13;&#10;选中包含数值的单元格后选择转换类型'>
            <menu id='menuPowerConvert' label='功率转换' getImage='OnGetImage'
                  screentip='功率单位转换'
                  supertip='在dBm和W之间互转。&#13;&#10;选中包含数值的单元格后选择转换方向'>
              <button id='btnDbmToWatt' label='dBm转W'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='dBm转瓦特'
                      supertip='将选中的dBm值转换为瓦特(W)。&#13;&#10;公式: W = 10^((dBm-30)/10)' />
              <button id='btnWattToDbm' label='W转dBm'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='瓦特转dBm'
                      supertip='将选中的瓦特(W)值转换为dBm。&#13;&#10;公式: dBm = 10*log10(W) + 30' />
            </menu>
            <menu id='menuBaseConvert' label='进制转换' getImage='OnGetImage'
                  screentip='进制转换'
                  supertip='在二进制、八进制、十进制、十六进制之间互相转换。&#13;&#10;选中包含数值的单元格后选择转换方向'>
              <button id='btnBinToDec' label='2转10'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='二进制转十进制'
                      supertip='将选中的二进制数值转换为十进制' />
              <button id='btnOctToDec' label='8转10'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='八进制转十进制'
                      supertip='将选中的八进制数值转换为十进制' />
              <button id='btnHexToDec' label='16转10'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='十六进制转十进制'
                      supertip='将选中的十六进制数值转换为十进制' />
              <button id='btnDecToBin' label='10转2'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='十进制转二进制'
                      supertip='将选中的十进制数值转换为二进制' />
              <button id='btnDecToOct' label='10转8'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='十进制转八进制'
                      supertip='将选中的十进制数值转换为八进制' />
              <button id='btnDecToHex' label='10转16'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='十进制转十六进制'
                      supertip='将选中的十进制数值转换为十六进制' />
            </menu>
            <menu id='menuSpeedConvert' label='速率转换' getImage='OnGetImage'
                  screentip='速率单位转换'
                  supertip='在Gbps、Mbps、Kbps、MB/s之间互转。&#13;&#10;选中包含数值的单元格后选择转换方向'>
              <button id='btnGbpsToMbps' label='Gbps转Mbps'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='Gbps转Mbps'
                      supertip='将选中的Gbps值转换为Mbps' />
              <button id='btnGbpsToKbps' label='Gbps转Kbps'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='Gbps转Kbps'
                      supertip='将选中的Gbps值转换为Kbps' />
              <button id='btnGbpsToMBps' label='Gbps转MB/s'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='Gbps转MB/s'
                      supertip='将选中的Gbps值转换为MB/s' />
              <button id='btnMbpsToGbps' label='Mbps转Gbps'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='Mbps转Gbps'
                      supertip='将选中的Mbps值转换为Gbps' />
              <button id='btnKbpsToGbps' label='Kbps转Gbps'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='Kbps转Gbps'
                      supertip='将选中的Kbps值转换为Gbps' />
              <button id='btnMBpsToGbps' label='MB/s转Gbps'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='MB/s转Gbps'
                      supertip='将选中的MB/s值转换为Gbps' />
            </menu>
            <menu id='menuCoordConvert' label='坐标转换' getImage='OnGetImage'
                  screentip='坐标系转换'
                  supertip='在GPS(WGS84)、百度(BD09)、高德(GCJ02)三种坐标系之间互转。&#13;&#10;选中包含经纬度的单元格区域后选择转换方向'>
              <button id='btnGpsToBaidu' label='GPS 转百度'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='GPS坐标转百度坐标'
                      supertip='将选中的GPS(WGS84)经纬度转换为百度(BD09)坐标系。&#13;&#10;选中经度列和纬度列后点击' />
              <button id='btnGpsToGaode' label='GPS 转高德'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='GPS坐标转高德坐标'
                      supertip='将选中的GPS(WGS84)经纬度转换为高德(GCJ02)坐标系。&#13;&#10;选中经度列和纬度列后点击' />
              <button id='btnGaodeToGps' label='高德转 GPS'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='高德坐标转GPS坐标'
                      supertip='将选中的高德(GCJ02)经纬度转换为GPS(WGS84)坐标系。&#13;&#10;选中经度列和纬度列后点击' />
              <button id='btnBaiduToGps' label='百度转 GPS'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='百度坐标转GPS坐标'
                      supertip='将选中的百度(BD09)经纬度转换为GPS(WGS84)坐标系。&#13;&#10;选中经度列和纬度列后点击' />
            </menu>
            <menu id='menuDmsConvert' label='度分秒转换' getImage='OnGetImage'
                  screentip='度分秒与十进制互转'
                  supertip='在十进制度数(如116.3975)和度分秒格式(如116°23′51″)之间互相转换。&#13;&#10;选中包含经纬度数据的单元格后选择转换方向'>
              <button id='btnDecToDms' label='十进制转度分秒'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='十进制经纬度转度分秒'
                      supertip='将十进制经纬度(如116.3975)转换为度分秒格式(如116°23′51″)。&#13;&#10;选中包含经纬度数值的单元格后点击' />
              <button id='btnDmsToDec' label='度分秒转十进制'
                      onAction='OnAction' getImage='OnGetImage'
                      screentip='度分秒转十进制度数'
                      supertip='将度分秒格式(如116°23′51″)转换为十进制经纬度(如116.3975)。&#13;&#10;选中包含度分秒文本的单元格后点击' />
            </menu>
          </menu>
        </group>

        <!-- G. 删除空格：已转为数据分组（wsWhitespace），由「我的分组」槽位渲染成下拉，与「我的」组磁贴一一对应 -->

        <!-- H. 功能市场组（市场按类别添加的功能组由 BuildCustomUI 在运行时拼接在本组之前） -->
        <group id='grpMarket' label='功能市场'>
          <button id='btnMarket' label='功能市场' size='large'
                  onAction='OnAction' getImage='OnGetImage'
                  screentip='功能市场'
                  supertip='打开功能市场：87 项功能按分类浏览，按需添加或移除。&#13;&#10;「我的」与选项卡实时联动：添加即出现，移除即隐藏' />
        </group>

        <!-- I. 更新按钮 - 顶级按钮（唯一常显系统按钮） -->
        <group id='grpUpdate' label='更新'>
          <button id='btnUpdate' size='large'
                  onAction='OnAction' getImage='OnGetImage' getLabel='OnGetLabel'
                  screentip='检查并更新插件'
                  supertip='点击启动独立的更新程序，自动检查服务器最新版本、下载并安装。&#13;&#10;Excel 端需要先关闭 Excel 才能完成安装' />
        </group>
        <!-- 关于/激活：对齐 WPS 端——选项卡不设关于菜单，激活入口在功能市场页；激活插件可作为功能添加到「我的」 -->
      </tab>
    </tabs>
  </ribbon>
</customUI>");
        }

        /// <summary>
        /// 在功能市场组之前拼接按市场类别生成的功能组，
        /// 再给按钮/菜单/分组注入 getVisible（AlwaysVisible 中的除外），由 OnGetVisible 按容器映射计算可见性
        /// </summary>
        private static string BuildCustomUI(string xml)
        {
            // Locates the marker comment placed just before the grpMarket group. The generated
            // market groups are inserted at that point so they sit immediately left of the 功能市场
            // group.
            int anchor = xml.IndexOf("<!-- H. 功能市场组");
            // Without the marker, no market category groups are generated at all, but visibility
            // is still injected into the fixed controls.
            if (anchor < 0)
                return InjectVisibility(xml);

            // 「我的」磁贴 ↔ 选项卡菜单一一对应的分组由 XML 的「我的分组」下拉槽位
            // （menuUserGrp1..8 + OnGroupContent）渲染
            var sb = new System.Text.StringBuilder();
            // Copies the text before the marker, then the generated groups, then the rest from the
            // marker on. Visibility is injected after splicing so the generated buttons and groups
            // get getVisible too.
            sb.Append(xml, 0, anchor);
            sb.Append(GenerateMarketGroups());
            sb.Append(xml.Substring(anchor));
            return InjectVisibility(sb.ToString());
        }

        /// <summary>市场功能全集（复用 MarketWeb 的过滤）</summary>
        private static List<MarketItem> MarketFeatureItems()
        {
            // Both GenerateMarketGroups and ContainerMap draw from this list, so the grpMkt_
            // groups on the tab and the visibility map cover the same ids. An item is kept only if
            // it is non-null, not builtin, not formula-only, implemented and not a system id;
            // catalog order is preserved.
            var list = new List<MarketItem>();
            foreach (var it in MarketCatalog.Items)
            {
                if (it == null) continue;
                if (MarketCatalog.Builtin.Contains(it.Id)) continue;
                if (MarketCatalog.FormulaOnly.Contains(it.Id)) continue;
                if (!MarketCatalog.Implemented.Contains(it.Id)) continue;
                if (MarketConfig.SystemIds.Contains(it.Id)) continue;
                list.Add(it);
            }
            return list;
        }

        /// <summary>按市场类别生成功能组（grpMkt_&lt;cat&gt;，定义阶段不存在）</summary>
        private static string GenerateMarketGroups()
        {
            // Buckets the market features by Cat. Example: items a (cat geo), b (cat data) and c
            // (cat geo) produce grpMkt_geo holding buttons a and c, and grpMkt_data holding b.
            var sb = new System.Text.StringBuilder();
            var labels = new Dictionary<string, string>(); // catId → catLabel
            var groups = new Dictionary<string, List<MarketItem>>();
            foreach (var it in MarketFeatureItems())
            {
                List<MarketItem> list;
                if (!groups.TryGetValue(it.Cat, out list))
                {
                    list = new List<MarketItem>();
                    groups[it.Cat] = list;
                    // The group label is taken only from the first item seen in a category,
                    // falling back to the category id when CatLabel is empty. CatLabel on later
                    // items of that category is not read.
                    labels[it.Cat] = string.IsNullOrEmpty(it.CatLabel) ? it.Cat : it.CatLabel;
                }
                list.Add(it);
            }
            foreach (var kv in groups)
            {
                // Only labels, screentips and supertips pass through Esc. The category id and
                // feature id go into id attributes as they are, so they must already be valid XML
                // ids.
                sb.Append("<group id='grpMkt_").Append(kv.Key).Append("' label='")
                    .Append(Esc(labels[kv.Key])).Append("'>");
                // Each generated button calls OnAction with its own feature id, so that id needs a
                // matching case in OnAction's switch or the click reaches the unknown-button
                // message. getVisible is not written here; InjectVisibility adds it afterwards
                // because the tag starts with <button id='.
                foreach (var it in kv.Value)
                    sb.Append("<button id='").Append(it.Id)
                        .Append("' label='").Append(Esc(it.Name))
                        .Append("' onAction='OnAction' getImage='OnGetImage'")
                        .Append(" screentip='").Append(Esc(it.Name)).Append("'")
                        .Append(" supertip='").Append(Esc(it.Desc)).Append("' />");
                sb.Append("</group>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends getVisible='OnGetVisible' right after the id of each &lt;button, &lt;menu and
        /// &lt;group whose id is not in AlwaysVisible. Example: &lt;button id='btnElevation'
        /// becomes &lt;button id='btnElevation' getVisible='OnGetVisible'. &lt;dynamicMenu tags do
        /// not match the &lt;menu pattern, which is why menuUserGrp1..8 declare getVisible
        /// themselves. Menus returned later by OnGroupContent and OnDynContent never pass through
        /// here.
        /// </summary>
        private static string InjectVisibility(string xml)
        {
            xml = System.Text.RegularExpressions.Regex.Replace(xml,
                @"<button id='([^']+)'",
                m => AlwaysVisible.Contains(m.Groups[1].Value)
                    ? m.Value : m.Value + " getVisible='OnGetVisible'");
            xml = System.Text.RegularExpressions.Regex.Replace(xml,
                @"<menu id='([^']+)'",
                m => AlwaysVisible.Contains(m.Groups[1].Value)
                    ? m.Value : m.Value + " getVisible='OnGetVisible'");
            xml = System.Text.RegularExpressions.Regex.Replace(xml,
                @"<group id='([^']+)'",
                m => AlwaysVisible.Contains(m.Groups[1].Value)
                    ? m.Value : m.Value + " getVisible='OnGetVisible'");
            return xml;
        }

        /// <summary>容器 ID → 其下功能 ID（固定容器加市场过滤算出的类别组，对齐 WPS 端 ContainerMap）</summary>
        private static Dictionary<string, string[]> _containerMap;
        /// <summary>
        /// Built on the first call and cached for the rest of the process, so the grpMkt_ entries
        /// reflect MarketFeatureItems as it was at that moment.
        /// </summary>
        private static Dictionary<string, string[]> ContainerMap()
        {
            if (_containerMap != null) return _containerMap;
            // Keys are container ids and values are their child ids. A child may itself be a
            // container, e.g. grpTelecomCalc → menuUnitConvert → twenty leaf buttons, and
            // IsFeatureVisible recurses through such chains.
            var map = new Dictionary<string, string[]>
            {
                { "grpUserGroups", new[] { "menuUserGrp1", "menuUserGrp2", "menuUserGrp3",
                    "menuUserGrp4", "menuUserGrp5", "menuUserGrp6", "menuUserGrp7", "menuUserGrp8" } },
                { "menuPowerConvert", new[] { "btnDbmToWatt", "btnWattToDbm" } },
                { "menuBaseConvert", new[] { "btnBinToDec", "btnOctToDec", "btnHexToDec",
                    "btnDecToBin", "btnDecToOct", "btnDecToHex" } },
                { "menuSpeedConvert", new[] { "btnGbpsToMbps", "btnGbpsToKbps", "btnGbpsToMBps",
                    "btnMbpsToGbps", "btnKbpsToGbps", "btnMBpsToGbps" } },
                { "menuCoordConvert", new[] { "btnGpsToBaidu", "btnGpsToGaode",
                    "btnGaodeToGps", "btnBaiduToGps" } },
                { "menuDmsConvert", new[] { "btnDecToDms", "btnDmsToDec" } },
                { "grpStandaloneTools", new[] { "btnBatchKml", "btnGeoTools", "btnAzimuthCompass",
                    "btnTelecomTools", "btnAoiTools", "btnStr2LonLat" } },
                { "grpCoordCalc", new[] { "distance_cell" } },
                { "grpUnique", new[] { "btnUniqueValue" } },
                { "grpElevation", new[] { "btnElevation" } },
                { "grpTelecomCalc", new[] { "menuUnitConvert" } },
            };
            // menuUnitConvert is mapped straight to the leaf buttons of its five submenus (2 + 6 +
            // 6 + 4 + 2 = 20 ids) rather than to the submenu ids. It therefore shows when any
            // single conversion button is visible.
            var unitButtons = new List<string>();
            foreach (var k in new[] { "menuPowerConvert", "menuBaseConvert", "menuSpeedConvert", "menuCoordConvert", "menuDmsConvert" })
                foreach (var v in map[k]) unitButtons.Add(v);
            map["menuUnitConvert"] = unitButtons.ToArray();
            // grpMkt_<cat> 按市场类别动态生成；定义阶段无这些 id（对齐 WPS）
            var mktByCat = new Dictionary<string, List<string>>();
            // Groups feature ids by Cat the same way GenerateMarketGroups does, so each key
            // grpMkt_{cat} names a group that exists in the spliced XML.
            foreach (var it in MarketFeatureItems())
            {
                List<string> l;
                if (!mktByCat.TryGetValue(it.Cat, out l)) { l = new List<string>(); mktByCat[it.Cat] = l; }
                l.Add(it.Id);
            }
            foreach (var kv in mktByCat) map["grpMkt_" + kv.Key] = kv.Value.ToArray();
            // The map is stored only after it is fully built. An exception while building leaves
            // the cache empty, and the next call tries again.
            _containerMap = map;
            return map;
        }

        /// <summary>
        /// getVisible callback for every control that InjectVisibility tagged. A null control maps
        /// to an empty id and is hidden.
        /// </summary>
        public bool OnGetVisible(IRibbonControl control)
        {
            return IsFeatureVisible(control == null ? "" : control.Id);
        }

        /// <summary>
        /// 枚举控件在「我的」里的实际可见性（与面板状态一一对应）：
        /// 常驻按钮 / 容器内任一功能已添加即显示 / 单功能已添加且未归入分组即显示
        /// </summary>
        private static bool IsFeatureVisible(string id)
        {
            // Checks run in a fixed order: an empty id hides; btnMarket and system ids always
            // show; user-group slots compare against the group count; containers show if any
            // member shows; anything else is a leaf feature. Any exception makes the control
            // visible rather than hidden.
            try
            {
                if (string.IsNullOrEmpty(id)) return false;
                if (id == "btnMarket" || MarketConfig.SystemIds.Contains(id)) return true;

                // 「我的分组」槽位（menuUserGrp1..N）：槽位号不超过已有分组数即显示
                if (id.StartsWith("menuUserGrp"))
                {
                    // Slot k shows while MarketConfig.GroupCount is at least k. Example: with 3
                    // groups, menuUserGrp1..3 show and 4..8 hide. An id whose tail is not a number
                    // stays hidden.
                    int slot;
                    return int.TryParse(id.Substring("menuUserGrp".Length), out slot) && MarketConfig.GroupCount >= slot;
                }

                string[] members;
                // The fixed entries form no cycles, so recursion ends at leaf ids. One visible
                // member is enough to show the container, and a container whose members are all
                // hidden is hidden too.
                if (ContainerMap().TryGetValue(id, out members))
                {
                    foreach (var mid in members)
                        if (IsFeatureVisible(mid)) return true;
                    return false;
                }

                // A leaf is shown on the tab only when it has been added and is not placed in a
                // user group. Grouped features appear instead inside the group's dropdown built by
                // OnGroupContent.
                return MarketConfig.IsAdded(id) && !MarketConfig.InGroup(id);
            }
            catch { return true; }
        }

        /// <summary>
        /// Label for dropdown slot menuUserGrp{k}: the name MarketConfig.GroupNameAt(k) returns. It
        /// falls back to 分组 when the id does not parse, the name is empty or a call throws.
        /// </summary>
        public string OnGroupLabel(IRibbonControl control)
        {
            try
            {
                string id = control == null ? "" : control.Id;
                int slot;
                if (id.StartsWith("menuUserGrp") && int.TryParse(id.Substring("menuUserGrp".Length), out slot))
                {
                    var n = MarketConfig.GroupNameAt(slot);
                    if (!string.IsNullOrEmpty(n)) return n;
                }
                return "分组";
            }
            catch { return "分组"; }
        }

        /// <summary>
        /// Builds the dropdown content for slot k of 我的分组. An unparseable id, an empty group or any
        /// exception yields an empty &lt;menu&gt; in the customUI namespace, which Office shows as
        /// a menu with no items.
        /// </summary>
        public string OnGroupContent(IRibbonControl control)
        {
            try
            {
                string id = control == null ? "" : control.Id;
                int slot;
                if (!id.StartsWith("menuUserGrp") || !int.TryParse(id.Substring("menuUserGrp".Length), out slot))
                    return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui' />";
                // GroupItemsAt(slot) supplies the group's feature ids in the order they are
                // listed; null or an empty list produces an empty menu.
                var items = MarketConfig.GroupItemsAt(slot);
                if (items == null || items.Count == 0)
                    return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui' />";
                // The lookup covers the whole MarketCatalog, not only MarketFeatureItems, so
                // grouped features outside the market filter still get their names. An id missing
                // from the catalog shows its raw id and an empty supertip.
                var cat = new Dictionary<string, MarketItem>();
                foreach (var it in MarketCatalog.Items) cat[it.Id] = it;
                var sb = new System.Text.StringBuilder();
                sb.Append("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");
                foreach (var fid in items)
                {
                    MarketItem m; cat.TryGetValue(fid, out m);
                    string label = m != null ? m.Name : fid;
                    string desc = m != null ? m.Desc : "";
                    // Child ids take the form ug{slot}_{featureId}, e.g. ug2_btnSectorKML, which
                    // keeps them distinct if the same feature sits in two groups. StripUgPrefix
                    // turns them back into feature ids in OnAction and OnGetImage.
                    sb.Append("<button id='ug").Append(slot).Append('_').Append(fid)
                        .Append("' label='").Append(Esc(label))
                        .Append("' onAction='OnAction' getImage='OnGetImage'")
                        .Append(" screentip='").Append(Esc(label)).Append("'")
                        .Append(" supertip='").Append(Esc(desc)).Append("' />");
                }
                sb.Append("</menu>");
                return sb.ToString();
            }
            catch { return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui' />"; }
        }

        // ---------- 动态功能组（G. 动态功能）：按二级分类分组，RibbonX 固定 8 槽位 ----------

        /// <summary>
        /// 已装动态功能按二级分类（Item.Cat）分桶，桶按「第一个功能」的加载顺序排列，
        /// 与 XML 固定的 8 个槽位一一对应（grpDyn{k} ↔ menuDyn{k}）。
        /// cats 返回各桶分类 id（空串=无分类，显示「动态功能」）。
        /// </summary>
        private static List<List<DynFeatureLoader.Item>> DynBuckets(out List<string> cats)
        {
            // Recomputed on every call, so each callback sees the current loader and MarketConfig
            // state. cats and buckets are parallel lists ordered by the first added item of each
            // category. Example: added items x (cat a), y (cat b) and z (cat a) give cats [a, b]
            // and buckets [[x, z], [y]]. A null Cat becomes the empty category.
            var buckets = new List<List<DynFeatureLoader.Item>>();
            cats = new List<string>();
            var idx = new Dictionary<string, List<DynFeatureLoader.Item>>();
            foreach (var it in DynFeatureLoader.Items())
            {
                if (!MarketConfig.IsAdded(it.Id)) continue; // 未添加不展示（与槽可见性一致）
                string c = it.Cat ?? "";
                List<DynFeatureLoader.Item> list;
                if (!idx.TryGetValue(c, out list))
                {
                    list = new List<DynFeatureLoader.Item>();
                    idx[c] = list;
                    cats.Add(c);
                    buckets.Add(list);
                }
                list.Add(it);
            }
            return buckets;
        }

        /// <summary>第 k 槽（1-based）对应的动态功能桶；无则 null</summary>
        private static List<DynFeatureLoader.Item> DynBucketAt(int k, out string cat)
        {
            // Maps a 1-based slot to a bucket. A slot outside 1..DynSlotCount or beyond the number
            // of categories returns null and leaves cat null. Example: with 10 categories, slots
            // 1..8 get the first eight and the rest have nowhere to appear; with 2 categories,
            // slot 3 returns null.
            cat = null;
            try
            {
                if (k < 1 || k > DynSlotCount) return null; // 与 XML 槽位数一致
                List<string> cats;
                var buckets = DynBuckets(out cats);
                if (k > cats.Count) return null;
                // cats and buckets share indices, so k - 1 picks the matching category id and its
                // items.
                cat = cats[k - 1];
                return buckets[k - 1];
            }
            catch { return null; }
        }

        /// <summary>分类 id → 二级分类中文名（全局目录基线，显示名只在客户端保留）</summary>
        private static string DynCatLabel(string cat)
        {
            // A null or empty category shows 动态功能; otherwise MarketCatalog.CatLabelOf supplies the
            // name when it has one.
            if (string.IsNullOrEmpty(cat)) return "动态功能";
            string lbl = MarketCatalog.CatLabelOf(cat);
            if (!string.IsNullOrEmpty(lbl)) return lbl;
            return cat; // 目录无此分类：原值显示
        }

        /// <summary>RibbonX 回调里的控件 id 取尾部数字槽位（menuDyn3 → 3）</summary>
        private static int DynSlotOf(string id, string prefix)
        {
            // Returns 0 for a null id, a different prefix or a non-numeric tail, and DynBucketAt
            // treats 0 as no slot. Example: grpDyn3 with prefix grpDyn gives 3, while menuDyn3
            // with prefix grpDyn gives 0.
            int k;
            if (id == null || !id.StartsWith(prefix)
                || !int.TryParse(id.Substring(prefix.Length), out k)) return 0;
            return k;
        }

        /// <summary>分组可见性：槽位有桶才显示（跟动态功能面板状态一致）</summary>
        public bool OnDynGroupVisible(IRibbonControl control)
        {
            // A slot group shows only while its bucket exists. Because DynBuckets skips features
            // that are not added, removing the last added feature of a category hides its group
            // and moves every later category down one slot.
            try
            {
                string cat;
                return DynBucketAt(DynSlotOf(control == null ? "" : control.Id, "grpDyn"), out cat) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Group caption for slot k. It falls back to 动态功能 when the slot is empty or the lookup
        /// throws.
        /// </summary>
        public string OnDynGroupLabel(IRibbonControl control)
        {
            try
            {
                string cat;
                if (DynBucketAt(DynSlotOf(control == null ? "" : control.Id, "grpDyn"), out cat) != null)
                    return DynCatLabel(cat);
            }
            catch { }
            return "动态功能";
        }

        /// <summary>
        /// Gives the same text as the group caption, read through the menuDyn prefix, so the large
        /// dropdown inside grpDyn{k} carries its category name.
        /// </summary>
        public string OnDynLabel(IRibbonControl control)
        {
            try
            {
                string cat;
                if (DynBucketAt(DynSlotOf(control == null ? "" : control.Id, "menuDyn"), out cat) != null)
                    return DynCatLabel(cat);
            }
            catch { }
            return "动态功能";
        }

        /// <summary>该分类下每个功能的子按钮（id dyn_{功能id}，OnAction 内联处理）</summary>
        public string OnDynContent(IRibbonControl control)
        {
            // Lists one button per item in the slot's bucket; an empty slot yields an empty menu.
            try
            {
                string cat;
                var items = DynBucketAt(DynSlotOf(control == null ? "" : control.Id, "menuDyn"), out cat);
                if (items == null) return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui' />";
                var sb = new System.Text.StringBuilder();
                sb.Append("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");
                foreach (var it in items)
                {
                    // Items are left out when their id is empty or is not a lowercase letter
                    // followed by up to 31 lowercase letters, digits or underscores. The id goes
                    // into the XML id unescaped; only Name and Desc pass through Esc. Example:
                    // speed_test becomes dyn_speed_test, while Speed is skipped.
                    if (string.IsNullOrEmpty(it.Id)) continue;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(it.Id, "^[a-z][a-z0-9_]{0,31}$"))
                        continue;
                    // The dyn_ prefix routes the click to DynFeatureLoader.Run in OnAction and the
                    // icon lookup to DynFeatureLoader.IconPath in OnGetImage. A null Name falls
                    // back to the id.
                    sb.Append("<button id='dyn_").Append(it.Id)
                        .Append("' label='").Append(Esc(it.Name ?? it.Id))
                        .Append("' onAction='OnAction' getImage='OnGetImage'")
                        .Append(" screentip='").Append(Esc(it.Name ?? it.Id)).Append("'")
                        .Append(" supertip='").Append(Esc(it.Desc ?? "")).Append("' />");
                }
                sb.Append("</menu>");
                return sb.ToString();
            }
            catch { return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui' />"; }
        }

        /// <summary>
        /// Ribbon 控件 ID 带 ug{slot}_ 前缀（下拉菜单子按钮）时剥前缀，
        /// 其余逻辑继续按原功能 ID 执行
        /// </summary>
        private static string StripUgPrefix(string id)
        {
            // Cuts everything up to and including the first underscore when the id starts with ug
            // and that underscore is past index 2. Example: ug3_btnAoweiPoint gives btnAoweiPoint,
            // while ug_x and null come back unchanged. A feature id of that same shape would be
            // cut as well, so feature ids should not begin that way.
            if (id != null && id.StartsWith("ug"))
            {
                int u = id.IndexOf('_');
                if (u > 2) return id.Substring(u + 1);
            }
            return id;
        }

        /// <summary>
        /// Only btnUpdate declares getLabel in the fixed XML. Its text follows
        /// UpdateIconState.HasUpdate and is refreshed through InvalidateUpdateButton. Any other id,
        /// or an exception such as a null control, returns null.
        /// </summary>
        public string OnGetLabel(IRibbonControl control)
        {
            try
            {
                if (control.Id == "btnUpdate")
                {
                    return UpdateIconState.HasUpdate ? "新版本待更新" : "更新";
                }
                // btnActivate has no getLabel in the fixed XML, so this branch answers only when a
                // control with that id declares one.
                if (control.Id == "btnActivate")
                {
                    // 激活状态文字由 LicenseManager 提供
                    return NorleRix.License.LicenseManager.GetStatusText();
                }
            }
            catch { }
            return null;
        }
        /// <summary>Ribbon XML 属性值转义（供 supertip="…" 等内嵌文本使用）</summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // & is replaced first so the entities added after it are not escaped twice. \r is
            // dropped before \n becomes &#13;&#10;, so CRLF and LF each turn into one line break.
            // Example: "a&b\r\nc" becomes "a&amp;b&#13;&#10;c". Null or empty gives "".
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("'", "&apos;")
                    .Replace("\"", "&quot;")
                    .Replace("\r", "")
                    .Replace("\n", "&#13;&#10;");
        }

        /// <summary>
        /// Resolves images in priority order: menuDyn slots, dyn_ buttons, the update button,
        /// user-group dropdowns, then any other feature id. The ug prefix is stripped first, so
        /// group dropdown children reuse their feature's icon. Any exception, including a null
        /// control, returns null and Office shows no image.
        /// </summary>
        public object OnGetImage(IRibbonControl control)
        {
            try
            {
                string id = StripUgPrefix(control.Id);

                // 动态功能页图标（DynFeatureLoader.IconPath 统一解析 ribbon 包 / 图标包内资源）
                if (id.StartsWith("menuDyn"))
                {
                    int k;
                    // A dynamic slot uses the icon file of the first item in its bucket that has a
                    // non-empty id and an IconPath. An empty slot, an unparsed id or no icon at
                    // all falls back to the embedded logo.
                    if (int.TryParse(id.Substring("menuDyn".Length), out k))
                    {
                        string cat;
                        var bucket = DynBucketAt(k, out cat);
                        if (bucket != null)
                            foreach (var it in bucket)
                            {
                                if (string.IsNullOrEmpty(it.Id)) continue;
                                string p = DynFeatureLoader.IconPath(it.Id);
                                if (p != null)
                                    using (var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                        return new System.Drawing.Bitmap(fs);
                            }
                    }
                    var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleRix.Resources.images.logo.png");
                    return st != null ? new System.Drawing.Bitmap(st) : null;
                }
                if (id.StartsWith("dyn_"))
                {
                    // Substring(4) removes the dyn_ prefix. A feature without an icon file shows
                    // the embedded logo.
                    string fid = id.Substring(4);
                    string p = DynFeatureLoader.IconPath(fid);
                    if (p != null)
                        using (var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            return new System.Drawing.Bitmap(fs);
                    var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleRix.Resources.images.logo.png");
                    return st != null ? new System.Drawing.Bitmap(st) : null;
                }

                // Chooses between two embedded resources based on HasUpdate. A missing resource
                // gives null rather than an exception.
                if (id == "btnUpdate")
                {
                    // 有新版 → 新版本图标；无新版 → 普通更新图标
                    string res = UpdateIconState.HasUpdate
                        ? "NorleRix.Resources.images.btnUpdate_new.png"
                        : "NorleRix.Resources.images.btnUpdate.png";
                    using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                    {
                        return stream != null ? new System.Drawing.Bitmap(stream) : null;
                    }
                }

                // 分组下拉按钮（menuUserGrp1..8）：图标取组内第一个有图标的功能
                if (id.StartsWith("menuUserGrp"))
                {
                    int usSlot;
                    // The dropdown takes the first icon ResolveFeatureIcon can produce among the
                    // group's features, in order. An empty group, or one with no icons, returns
                    // null.
                    if (int.TryParse(id.Substring("menuUserGrp".Length), out usSlot))
                    {
                        var grpItems = MarketConfig.GroupItemsAt(usSlot);
                        if (grpItems != null)
                            foreach (var fid in grpItems)
                            {
                                var bmp = ResolveFeatureIcon(fid);
                                if (bmp != null) return bmp;
                            }
                    }
                    return null;
                }

                // 下拉菜单子按钮（ug{slot}_xxx）：剥前缀后取原功能图标
                return ResolveFeatureIcon(id);
            }
            catch { }
            return null;
        }

        /// <summary>功能 ID → 图标解析：先取内嵌资源 images/{id}.png，
        /// 缺失时按功能族回退到共用图标（KML / 奥维 / QGIS / 单位转换）。</summary>
        private static Bitmap ResolveFeatureIcon(string id)
        {
            // Tries the feature's own embedded PNG first, then a shared icon for a few fixed
            // feature families. Example: btnAoweiCircle without images/btnAoweiCircle.png gets
            // aowei_u.png, and menuUnitConvert reuses menuBaseConvert.png. Any other id without
            // its own PNG returns null.
            if (string.IsNullOrEmpty(id)) return null;
            var bmp = LoadIconPng(id);
            if (bmp != null) return bmp;
            string fallback = null;
            if (id == "btnGoogleOpen" || id == "btnSectorKML" || id == "btnCoverageCircleKml") fallback = "kml_u.png";
            else if (id == "btnAoweiPoint" || id == "btnAoweiSector" || id == "btnAoweiCircle"
                  || id == "btnAoweiSettings" || id == "btnAoweiClear" || id == "btnAoweiOmap"
                  || id == "btnAoweiMap") fallback = "aowei_u.png";
            else if (id == "btnQgisPoint" || id == "btnQgisSettings" || id == "btnQgisClear") fallback = "qgis_u.png";
            else if (id == "menuUnitConvert") fallback = "menuBaseConvert.png";
            if (fallback == null) return null;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleRix.Resources.images." + fallback))
                return s != null ? new Bitmap(s) : null;
        }

        /// <summary>包内嵌资源 images/{id}.png（精选功能图标，随插件发布；缺失返回 null）</summary>
        private static Bitmap LoadIconPng(string id)
        {
            // Looks up the manifest resource NorleRix.Resources.images.{id}.png. A missing
            // resource or any decoding error returns null, which lets ResolveFeatureIcon try its
            // fallbacks.
            try
            {
                var s = Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("NorleRix.Resources.images." + id + ".png");
                if (s == null) return null;
                using (s) return new Bitmap(s);
            }
            catch { return null; }
        }

        /// <summary>
        /// Single click entry for every static, generated and dynamic button; RunFromMarket also
        /// re-enters it. Steps run in order: normalise ug ids, cache the ribbon handle, run dyn_
        /// features, apply the license gate, then dispatch by id. Any exception from these steps,
        /// including a null control, ends in one error message box.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            try
            {
                // 下拉菜单子按钮（ug{slot}_{功能ID}）归一化为功能 ID 复用
                var ugId = StripUgPrefix(control.Id);
                // When the prefix was removed, the call restarts with an IdControl holding the
                // feature id and the original Context, so the rest of the method runs once with
                // the real id. Each restart shortens the id, so the recursion ends.
                if (ugId != control.Id)
                {
                    OnAction(new IdControl { Id = ugId, Context = control.Context });
                    return;
                }

                // Runs before every dispatch, including dyn_ and unlicensed clicks, and may
                // perform the synchronous first update check.
                CacheRibbonUI(control);

                // 动态功能：服务器下发的功能（id 带 dyn_ 前缀）。运行结果上报埋点，失败时提示
                if (control.Id != null && control.Id.StartsWith("dyn_"))
                {
                    // Dynamic features skip the license gate below. The result counts as success
                    // only when key ok holds the boolean true; a null result, a missing key or a
                    // non-bool value counts as failure. Example: a result with ok false and msg
                    // 无选区 reports dyn_{id}_fail and shows 无选区 as a warning; without msg the text
                    // is 功能运行失败.
                    string featureId = control.Id.Substring(4);
                    var r = DynFeatureLoader.Run(featureId);
                    bool ok = r != null && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"];
                    // The telemetry event is reported before the warning box opens, so a failure
                    // is recorded whatever the user then does with the box.
                    NorleRix.License.TelemetryReporter.ReportEvent(ok ? ("dyn_" + featureId) : ("dyn_" + featureId + "_fail"));
                    if (!ok)
                        System.Windows.Forms.MessageBox.Show(
                            r != null && r.ContainsKey("msg") && r["msg"] != null ? r["msg"].ToString() : "功能运行失败",
                            "TableGIS", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // After the activation dialog closes the method returns, so the clicked feature
                // does not run in the same click even if activation succeeded.
                if (!NO_LICENSE_NEEDED.Contains(control.Id))
                {
                    if (!LicenseManager.IsLicensed())
                    {
                        using (var dlg = new NorleRix.UI.ActivationDialog())
                        {
                            dlg.ShowDialog();
                        }
                        return;
                    }
                }

                // Each case runs its action and then reports a telemetry event, mostly named after
                // the id. If the action throws, the catch below shows the error and no event is
                // reported. The settings and clear actions for Aowei and QGIS, as well as
                // activation, feedback and update, report nothing.
                switch (control.Id)
                {
                    case "btnGoogleOpen":
                        KmlActions.GoogleOpenKML();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGoogleOpen");
                        break;

                    case "btnSectorKML":
                        KmlActions.GenerateSectorKML();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnSectorKML");
                        break;

                    case "btnCoverageCircleKml":
                        KmlActions.GenerateCoverageCircleKML();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnCoverageCircleKml");
                        break;

                    case "btnBatchKml":
                        ExternalToolActions.LaunchBatchKml();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnBatchKml");
                        break;

                    // The event name here is lanhan1, not the button id.
                    case "btnGeoTools":
                        ExternalToolActions.LaunchGeoTools();
                        NorleRix.License.TelemetryReporter.ReportEvent("lanhan1");
                        break;

                    // ---------- 功能市场 ----------
                    case "btnMarket":
                        // ShowMarketForm is modal, so the btnMarket event is reported only after
                        // the market window closes; ShowMarketForm reports market_open on its own
                        // before opening.
                        ShowMarketForm();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnMarket");
                        break;

                    // Each Geo case passes its own page key to the same LaunchGeoToolPage call.
                    case "btnGeoNear1":
                        ExternalToolActions.LaunchGeoToolPage("near1");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoNear1");
                        break;

                    case "btnGeoNear2":
                        ExternalToolActions.LaunchGeoToolPage("near2");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoNear2");
                        break;

                    case "btnGeoMatch":
                        ExternalToolActions.LaunchGeoToolPage("match");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoMatch");
                        break;

                    case "btnGeoCluster":
                        ExternalToolActions.LaunchGeoToolPage("cluster");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoCluster");
                        break;

                    case "btnGeoWkt":
                        ExternalToolActions.LaunchGeoToolPage("wkt");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoWkt");
                        break;

                    case "btnGeoPoint":
                        ExternalToolActions.LaunchGeoToolPage("point");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoPoint");
                        break;
                    case "btnGeoSector":
                        ExternalToolActions.LaunchGeoToolPage("sector");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoSector");
                        break;
                    case "btnGeoPolygon":
                        ExternalToolActions.LaunchGeoToolPage("polygon");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoPolygon");
                        break;

                    case "btnGeoStar":
                        ExternalToolActions.LaunchGeoToolPage("star");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoStar");
                        break;

                    case "btnGeoStandist":
                        ExternalToolActions.LaunchGeoToolPage("standist");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGeoStandist");
                        break;

                    // The File cases follow the same pattern through LaunchFileToolPage, each with
                    // its own page key.
                    case "btnFileRename":
                        ExternalToolActions.LaunchFileToolPage("rename");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnFileRename");
                        break;
                    case "btnFileList":
                        ExternalToolActions.LaunchFileToolPage("filelist");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnFileList");
                        break;
                    case "btnImgOpt":
                        ExternalToolActions.LaunchFileToolPage("imgopt");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgOpt");
                        break;
                    case "btnPdfMerge":
                        ExternalToolActions.LaunchFileToolPage("pdfmerge");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnPdfMerge");
                        break;
                    case "btnPdfSplit":
                        ExternalToolActions.LaunchFileToolPage("pdfsplit");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnPdfSplit");
                        break;
                    case "btnImg2Pdf":
                        ExternalToolActions.LaunchFileToolPage("img2pdf");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImg2Pdf");
                        break;

                    case "btnXlsx2Csv":
                        ExternalToolActions.LaunchXlsx2Csv();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnXlsx2Csv");
                        break;

                    case "btnImgSize":
                        ExternalToolActions.LaunchImgSize();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgSize");
                        break;

                    // ---------- 数据处理（原生） ----------
                    case "btnMergeSheets":
                        DataActions.MergeSheets();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnMergeSheets");
                        break;
                    case "btnCompareCols":
                        DataActions.CompareCols();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnCompareCols");
                        break;
                    case "btnSplitByCol":
                        DataActions.SplitByCol();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnSplitByCol");
                        break;
                    case "btnIdCard":
                        DataActions.IdCardParse();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnIdCard");
                        break;
                    case "btnPhoneCheck":
                        DataActions.PhoneCheck();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnPhoneCheck");
                        break;
                    case "btnRegexExtract":
                        DataActions.RegexExtract();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnRegexExtract");
                        break;
                    case "btnDateTools":
                        DataActions.DateTools();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDateTools");
                        break;
                    case "btnMoneyUpper":
                        DataActions.MoneyUpper();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnMoneyUpper");
                        break;
                    case "btnRandomData":
                        DataActions.RandomData();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnRandomData");
                        break;

                    // ---------- 翻译（原生） ----------
                    case "btnTransFree":
                        // The three translation buttons share one method and differ only in the
                        // provider key passed in.
                        TranslateActions.Translate("mymemory");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnTransFree");
                        break;
                    case "btnTransBaidu":
                        TranslateActions.Translate("baidu");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnTransBaidu");
                        break;
                    case "btnTransYoudao":
                        TranslateActions.Translate("youdao");
                        NorleRix.License.TelemetryReporter.ReportEvent("btnTransYoudao");
                        break;

                    // ---------- 媒体工具（原生） ----------
                    case "btnQrGen":
                        MediaActions.QrGenerate();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnQrGen");
                        break;
                    case "btnQrRead":
                        MediaActions.QrRead();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnQrRead");
                        break;
                    case "btnBcGen":
                        MediaActions.BarcodeGenerate();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnBcGen");
                        break;
                    case "btnBcRead":
                        MediaActions.BarcodeRead();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnBcRead");
                        break;
                    case "btnImgInsert":
                        MediaActions.ImgInsert();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgInsert");
                        break;
                    case "btnImgFit":
                        MediaActions.ImgFit();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgFit");
                        break;
                    case "btnImgUniform":
                        MediaActions.ImgUniform();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgUniform");
                        break;
                    case "btnImgAlign":
                        MediaActions.ImgAlign();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgAlign");
                        break;
                    case "btnImgDelete":
                        MediaActions.ImgDelete();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnImgDelete");
                        break;
                    case "btnExportPdf":
                        NorleRix.Features.PdfExportActions.ExportPdf();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnExportPdf");
                        break;

                    case "btnAzimuthCompass":
                        ExternalToolActions.LaunchAzimuthCompass();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAzimuthCompass");
                        break;

                    case "btnTelecomTools":
                        ExternalToolActions.LaunchTelecomTools();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnTelecomTools");
                        break;
                    case "btnAoiTools":
                        ExternalToolActions.LaunchAoiTools();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAoiTools");
                        break;
                    case "btnStr2LonLat":
                        ExternalToolActions.LaunchStr2LonLat();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnStr2LonLat");
                        break;

                    case "btnAoweiPoint":
                        AoweiActions.AoweiPointFromSelection();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAoweiPoint");
                        break;

                    case "btnAoweiSector":
                        AoweiActions.AoweiSectorFromSelection();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAoweiSector");
                        break;

                    case "btnAoweiCircle":
                        AoweiActions.AoweiCircleFromSelection();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAoweiCircle");
                        break;

                    case "btnAoweiSettings":
                        AoweiActions.AoweiShowSettings();
                        break;

                    case "btnAoweiClear":
                        AoweiActions.AoweiClearTemp();
                        break;

                    case "btnAoweiOmap":
                        AoweiActions.AoweiOmapJump();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnAoweiOmap");
                        break;

                    case "btnQgisPoint":
                        QgisActions.QgisPointFromSelection();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnQgisPoint");
                        break;

                    case "btnQgisSettings":
                        QgisActions.QgisShowSettings();
                        break;

                    case "btnQgisClear":
                        QgisActions.QgisClearMarkers();
                        break;

                    case "btnDbmToWatt":
                        TelecomCalcActions.DbmToWatt();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDbmToWatt");
                        break;

                    case "btnWattToDbm":
                        TelecomCalcActions.WattToDbm();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnWattToDbm");
                        break;

                    case "btnBinToDec":
                        TelecomCalcActions.BinToDec();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnBinToDec");
                        break;

                    case "btnOctToDec":
                        TelecomCalcActions.OctToDec();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnOctToDec");
                        break;

                    case "btnHexToDec":
                        TelecomCalcActions.HexToDec();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnHexToDec");
                        break;

                    case "btnDecToBin":
                        TelecomCalcActions.DecToBin();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDecToBin");
                        break;

                    case "btnDecToOct":
                        TelecomCalcActions.DecToOct();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDecToOct");
                        break;

                    case "btnDecToHex":
                        TelecomCalcActions.DecToHex();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDecToHex");
                        break;

                    case "btnGbpsToMbps":
                        TelecomCalcActions.GbpsToMbps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGbpsToMbps");
                        break;

                    case "btnGbpsToKbps":
                        TelecomCalcActions.GbpsToKbps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGbpsToKbps");
                        break;

                    case "btnGbpsToMBps":
                        TelecomCalcActions.GbpsToMBps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGbpsToMBps");
                        break;

                    case "btnMbpsToGbps":
                        TelecomCalcActions.MbpsToGbps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnMbpsToGbps");
                        break;

                    case "btnKbpsToGbps":
                        TelecomCalcActions.KbpsToGbps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnKbpsToGbps");
                        break;

                    case "btnMBpsToGbps":
                        TelecomCalcActions.MBpsToGbps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnMBpsToGbps");
                        break;

                    case "btnGpsToBaidu":
                        CoordActions.GpsToBaidu();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGpsToBaidu");
                        break;

                    case "btnGpsToGaode":
                        CoordActions.GpsToGaode();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGpsToGaode");
                        break;

                    case "btnGaodeToGps":
                        CoordActions.GaodeToGps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnGaodeToGps");
                        break;

                    case "btnBaiduToGps":
                        CoordActions.BaiduToGps();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnBaiduToGps");
                        break;

                    case "btnDecToDms":
                        DmsActions.DecToDms();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDecToDms");
                        break;

                    case "btnDmsToDec":
                        DmsActions.DmsToDec();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnDmsToDec");
                        break;

                    case "btnElevation":
                        ElevationAction.QueryElevation();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnElevation");
                        break;

                    case "btnUniqueValue":
                        TableCalcActions.ExtractUniqueValues();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnUniqueValue");
                        break;

                    case "distance_cell":
                        TableCalcActions.CalculateDistanceAzimuth();
                        NorleRix.License.TelemetryReporter.ReportEvent("distance_cell");
                        break;

                    // No button with these whitespace ids exists in the fixed XML. They arrive
                    // through generated or group-menu buttons, or through RunFromMarket.
                    case "btnTrimWhitespace":
                        WhitespaceActions.TrimWhitespace();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnTrimWhitespace");
                        break;

                    case "btnRemoveMiddleWhitespace":
                        WhitespaceActions.RemoveMiddleWhitespace();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnRemoveMiddleWhitespace");
                        break;

                    case "btnConvertToNumber":
                        WhitespaceActions.ConvertToNumber();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnConvertToNumber");
                        break;

                    case "btnRemoveAllWhitespace":
                        WhitespaceActions.RemoveAllWhitespace();
                        NorleRix.License.TelemetryReporter.ReportEvent("btnRemoveAllWhitespace");
                        break;

                    // Activation re-verifies a stored license online before deciding which dialog
                    // to show. Verify is called only when a stored code and a device token are
                    // both present. A missing license, a failed verification or an exception falls
                    // through to the activation dialog.
                    case "btnActivate":
                        var licInfo = LicenseStorage.LoadLicense();
                        if (licInfo != null && !string.IsNullOrEmpty(licInfo.Code) && !string.IsNullOrEmpty(licInfo.DeviceToken))
                        {
                            try
                            {
                                // Verify runs synchronously on the click. Its exceptions are
                                // swallowed by the inner catch, so a network failure leads to the
                                // activation dialog instead of the error box.
                                var result = LicenseApi.Verify(licInfo.Code, licInfo.DeviceToken);
                                if (result.Ok)
                                {
                                    // A returned expiry overwrites the stored one and is written
                                    // both to the expiry file and to the saved license. An empty
                                    // ExpiresAt keeps the stored value.
                                    if (!string.IsNullOrEmpty(result.ExpiresAt))
                                    {
                                        licInfo.ExpiresAt = result.ExpiresAt;
                                        LicenseStorage.SaveExpiresAtToFile(result.ExpiresAt);
                                        LicenseStorage.SaveLicense(licInfo);
                                    }
                                    // The info dialog receives the stored code and the expiry,
                                    // which may just have been updated.
                                    using (var infoDlg = new ActivationInfoDialog(licInfo.Code, licInfo.ExpiresAt, null))
                                    {
                                        infoDlg.ShowDialog();
                                    }
                                    // This break leaves the switch from inside the try, skipping
                                    // the activation dialog below.
                                    break;
                                }
                            }
                            catch { }
                        }
                        using (var dlg = new NorleRix.UI.ActivationDialog())
                        {
                            dlg.ShowDialog();
                        }
                        break;

                    case "btnContactFeedback":
                        ShowAboutPane();
                        break;

                    case "btnUpdate":
                        LaunchUpdater();
                        break;

                    // Reached by any id without a case, such as a generated market button for a
                    // feature this switch does not handle.
                    default:
                        System.Windows.Forms.MessageBox.Show(
                            $"未知按钮: {control.Id}",
                            "TableGIS",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Shows only ex.Message; the exception type and stack are not displayed.
                System.Windows.Forms.MessageBox.Show(
                    $"执行出错: {ex.Message}",
                    "TableGIS 错误",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // ---------- 功能市场 ----------

        /// <summary>运行功能市场里的某个功能：复用菜单点击的 OnAction 路径（含激活检查与埋点）</summary>
        internal void RunFromMarket(string id)
        {
            // Ignores null or empty ids. The IdControl has no Context and the id takes the full
            // OnAction path, so the license gate, ug stripping and telemetry apply exactly as for
            // a ribbon click.
            if (string.IsNullOrEmpty(id)) return;
            OnAction(new IdControl { Id = id });
        }

        /// <summary>
        /// 打开功能市场：卡片网页（MarketWebForm，WebView2）——增删后回调刷新选项卡；
        /// 网页窗体创建失败时回退到简易 WinForms 页。
        /// </summary>
        private void ShowMarketForm()
        {
            // Both the web window and the fallback form receive onChange, which invalidates the
            // whole ribbon. Every getVisible, getLabel, getImage and getContent callback then runs
            // again after features are added or removed. The XML itself and the cached
            // ContainerMap stay as they were built.
            NorleRix.License.TelemetryReporter.ReportEvent("market_open");
            Action onChange = () =>
            {
                try { _ribbonUI?.Invalidate(); } catch { }
            };
            // CreateOrNull also takes the run callback, routed through RunFromMarket, and a third
            // callback that logs whether a handle exists before invalidating. A null return means
            // the web window could not be created.
            var web = NorleRix.Market.MarketWebForm.CreateOrNull(onChange,
                id => RunFromMarket(id),
                () =>
                {
                    try
                    {
                        NorleRix.Market.MarketWebForm.LogExternal(
                            "invalidate: ribbonUI=" + (_ribbonUI != null));
                        _ribbonUI?.Invalidate();
                    }
                    catch (Exception ex)
                    {
                        NorleRix.Market.MarketWebForm.LogExternal(
                            "invalidate EXC: " + ex.Message);
                    }
                });
            if (web != null)
            {
                // The web window is shown modally and disposed when it closes; the method then
                // returns, so the fallback form never opens.
                using (web) web.ShowDialog();
                return;
            }
            // The fallback form is given only the change callback, and a separate event records
            // that this path was taken.
            NorleRix.License.TelemetryReporter.ReportEvent("market_webview_fallback");
            using (var form = new NorleRix.Market.MarketForm(onChange))
            {
                form.ShowDialog();
            }
        }

        /// <summary>关于/联系反馈窗口</summary>
        private void ShowAboutPane()
        {
            // Modal dialog disposed on close; btnContactFeedback opens it.
            using (var dlg = new NorleRix.UI.AboutForm())
            {
                dlg.ShowDialog();
            }
        }

        // ---------- 统一更新入口 ----------

        private void LaunchUpdater()
        {
            // Looks for tablegis_updater.exe next to the add-in and, if it is absent, warns and
            // returns. Otherwise it starts the updater through the shell without waiting, passing
            // excel and the local build number, e.g. excel 57 when version.json holds excel_build
            // 57. A start failure is shown as an error box.
            try
            {
                // BaseDirectory is the folder the add-in loads from, the same folder
                // ReadLocalBuild reads version.json from.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                var exe = Path.Combine(dir, "tablegis_updater.exe");
                if (!File.Exists(exe))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "未找到 tablegis_updater.exe，请重新安装插件。",
                        "TableGIS 更新",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // 异步启动更新程序，由 updater 判断版本并弹窗
                var localBuild = ReadLocalBuild();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"excel {localBuild}",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "启动更新程序失败：" + ex.Message,
                    "TableGIS 更新",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads excel_build from version.json with a regex over the raw text instead of a JSON
        /// parser, taking the first match. Returns 1 when the file is missing, the key is absent,
        /// the value is quoted, the digits overflow int, or reading throws. Example: a file
        /// containing "excel_build": 123 gives 123.
        /// </summary>
        private static int ReadLocalBuild()
        {
            try
            {
                var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                if (File.Exists(p))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(
                        File.ReadAllText(p), "\"excel_build\"\\s*:\\s*(\\d+)");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int v))
                        return v;
                }
            }
            catch { }
            return 1;
        }
    }

}
