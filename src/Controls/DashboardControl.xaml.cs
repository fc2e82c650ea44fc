/*
 * Shows a simulated dashboard: three number tiles plus a device list and a staff list, filled with
 * fixed sample rows on every Loaded event. A DispatcherTimer starts on Loaded and stops on
 * Unloaded. Every 5 seconds on the UI thread it writes new random tile values, sets one random
 * device row and one random staff row to Online or Offline, refreshes the affected lists and
 * raises DataUpdated. Two mouse-down handlers choose which list is visible and restyle the tab
 * headers. Hosts can pause and resume the timer with StopUpdates and StartUpdates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace CyleNor.Controls
{
    public partial class DashboardControl : UserControl
    {
        // 定时更新数据
           private DispatcherTimer dataUpdateTimer;

        // 设备列表数据源
        private ObservableCollection<DeviceItem> deviceItems;
        
        // 员工列表数据源
        private ObservableCollection<StaffItem> staffItems;
        
        // 定义数据更新事件
        public event EventHandler DataUpdated;

        public DashboardControl()
        {
            InitializeComponent();
            
            // 初始化数据集合
            deviceItems = new ObservableCollection<DeviceItem>();
            // The collections are created once here and live for the whole control, so later
            // Loaded events reuse them after a Clear rather than binding new ones.
            staffItems = new ObservableCollection<StaffItem>();
            
            // 初始化定时器
            dataUpdateTimer = new DispatcherTimer();
            dataUpdateTimer.Interval = TimeSpan.FromSeconds(5); // 每5秒更新一次数据
            // DispatcherTimer raises Tick on the dispatcher thread, so the handler can touch the
            // lists and text blocks directly.
            dataUpdateTimer.Tick += DataUpdateTimer_Tick;
            
            // 加载时初始化数据
            this.Loaded += DashboardControl_Loaded;
            // 移出可视树时停止定时器，再次加载时重新启动
            this.Unloaded += (s, e) => dataUpdateTimer.Stop();
        }
        
        /// <summary>
        /// Runs on every Loaded, not only the first. Each reattach resets the tiles to 8/135/23,
        /// rebuilds the sample rows from scratch and restarts the timer that Unloaded stopped.
        /// </summary>
        private void DashboardControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 初始化数据
            InitializeDashboardData();
            
            // 绑定数据源
            DevicesList.ItemsSource = deviceItems;
            // Because the sources are ObservableCollections, the Clear and Add calls in
            // LoadSampleData show up in the lists without a manual refresh. Only edits to
            // properties of existing items need one.
            StaffList.ItemsSource = staffItems;
            
            // 仅作为示例，加载一些示例数据
            LoadSampleData();
            
            // 启动定时器
            dataUpdateTimer.Start();
        }
        
        /// <summary>
        /// These fixed starting values stay on screen until the first tick, 5 seconds after Loaded.
        /// </summary>
        private void InitializeDashboardData()
        {
            // 初始化仪表盘数据
            UpdateDashboardData(8, 135, 23);
        }
        
        /// <summary>
        /// A new Random is built on each tick. Next excludes its upper bound, so services falls in
        /// 5–11, bandwidth in 100–199 and resources in 15–29.
        /// </summary>
        private void DataUpdateTimer_Tick(object sender, EventArgs e)
        {
            // 模拟数据更新
            Random random = new Random();
            
            // 更新仪表盘数据
            int services = random.Next(5, 12);
            int bandwidth = random.Next(100, 200); // Mbps
            int resources = random.Next(15, 30);
            // The same Random is then passed to both status updaters. DataUpdated is raised only
            // after all of these changes, so subscribers see the complete new state.
            UpdateDashboardData(services, bandwidth, resources);
            
            // 随机更新设备状态
            UpdateRandomDeviceStatus(random);
            
            // 随机更新员工状态
            UpdateRandomStaffStatus(random);
            
            // 触发数据更新事件
            DataUpdated?.Invoke(this, EventArgs.Empty);
        }
        
        private void LoadSampleData()
        {
            // 清空现有数据
            deviceItems.Clear();
            // Clearing first stops repeated Loaded events from duplicating rows.
            staffItems.Clear();
            
            // 添加示例设备数据
            deviceItems.Add(new DeviceItem 
            { 
                Name = "Router-01", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                SeparatorVisibility = Visibility.Visible
            });
            
            deviceItems.Add(new DeviceItem 
            { 
                Name = "Switch-Main", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                SeparatorVisibility = Visibility.Visible
            });
            
            deviceItems.Add(new DeviceItem 
            { 
                Name = "WLAN-AP-01", 
                Status = "Offline",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117)),
                SeparatorVisibility = Visibility.Visible
            });
            
            deviceItems.Add(new DeviceItem 
            { 
                Name = "Server-Backup", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                SeparatorVisibility = Visibility.Visible
            });
            
            // The last device row gets Collapsed while all earlier rows get Visible, so no
            // separator follows the final row.
            deviceItems.Add(new DeviceItem 
            { 
                Name = "Firewall-Edge", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                SeparatorVisibility = Visibility.Collapsed
            });
            
            // 创建头像背景色集合
            List<Brush> avatarColors = new List<Brush>
            {
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(66, 133, 244)),
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(219, 68, 55)),
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 157, 88)),
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 160, 0)),
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(101, 31, 255))
            };
            
            // 添加示例员工数据
            staffItems.Add(new StaffItem 
            { 
                Name = "John Smith", 
                Department = "IT Department", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                Initial = "J",
                AvatarColor = avatarColors[0],
                SeparatorVisibility = Visibility.Visible
            });
            
            // Each staff row takes the next avatarColors entry by position, 0 through 4. The list
            // holds exactly five brushes, one per sample row.
            staffItems.Add(new StaffItem 
            { 
                Name = "Mary Johnson", 
                Department = "Sales", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                Initial = "M",
                AvatarColor = avatarColors[1],
                SeparatorVisibility = Visibility.Visible
            });
            
            staffItems.Add(new StaffItem 
            { 
                Name = "Robert Davis", 
                Department = "Marketing", 
                Status = "Offline",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117)),
                Initial = "R",
                AvatarColor = avatarColors[2],
                SeparatorVisibility = Visibility.Visible
            });
            
            staffItems.Add(new StaffItem 
            { 
                Name = "Lisa Wang", 
                Department = "Finance", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                Initial = "L",
                AvatarColor = avatarColors[3],
                SeparatorVisibility = Visibility.Visible
            });
            
            // The last staff row also collapses its separator, matching the device list.
            staffItems.Add(new StaffItem 
            { 
                Name = "David Chen", 
                Department = "Operations", 
                Status = "Online",
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)),
                Initial = "D",
                AvatarColor = avatarColors[4],
                SeparatorVisibility = Visibility.Collapsed
            });
        }
        
        // 随机更新设备状态
        private void UpdateRandomDeviceStatus(Random random)
        {
            // The Count check matters: Next(0) returns 0, and indexing an empty list at 0 would
            // throw. With 5 devices, Next(5) yields 0–4.
            if (deviceItems.Count > 0)
            {
                // 随机选择一个设备进行状态切换
                int index = random.Next(deviceItems.Count);
                // Next(2) returns 0 or 1, so each status is equally likely. The chosen row may
                // already have that status, and then nothing visibly changes.
                bool isOnline = random.Next(2) == 0;
                
                deviceItems[index].Status = isOnline ? "Online" : "Offline";
                // These are the same two brush values the sample data uses, the first for Online
                // and the second for Offline. DeviceItem raises no property-change notifications,
                // so the Items.Refresh below is what makes the list re-read Status and
                // StatusColor.
                deviceItems[index].StatusColor = isOnline 
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)) 
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117));
                
                // 刷新列表显示
                DevicesList.Items.Refresh();
            }
        }
        
        // 随机更新员工状态
        private void UpdateRandomStaffStatus(Random random)
        {
            // Mirrors the device update: guard against an empty list, pick one row, set its status
            // and brush together, then refresh StaffList because StaffItem has no change
            // notifications.
            if (staffItems.Count > 0)
            {
                // 随机选择一名员工进行状态切换
                int index = random.Next(staffItems.Count);
                bool isOnline = random.Next(2) == 0;
                
                staffItems[index].Status = isOnline ? "Online" : "Offline";
                staffItems[index].StatusColor = isOnline 
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71)) 
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117));
                
                // 刷新列表显示
                StaffList.Items.Refresh();
            }
        }

        /// <summary>
        /// Public so a host can push its own figures. Each target is null-checked, so a missing
        /// element is skipped rather than throwing. Values are written as plain integers with no
        /// unit.
        /// </summary>
        public void UpdateDashboardData(int services, int bandwidth, int resources)
        {
            if (this.ServiceValue != null)
            {
                this.ServiceValue.Text = services.ToString();
            }

            if (this.BandwidthValue != null)
            {
                this.BandwidthValue.Text = bandwidth.ToString();
            }

            if (this.ResourcesValue != null)
            {
                this.ResourcesValue.Text = resources.ToString();
            }
        }

        /// <summary>
        /// A mouse-down on either header switches tabs immediately; no click or release is awaited.
        /// </summary>
        private void DevicesTabButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectDevicesListTab(true);
        }

        private void StaffTabButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectDevicesListTab(false);
        }

        /// <summary>
        /// true shows the device list and gives its header the active background and white text,
        /// and false does the reverse. The casts assume each header's Child is a TextBlock; any
        /// other child type throws InvalidCastException.
        /// </summary>
        private void SelectDevicesListTab(bool isDevicesTab)
        {
            if (isDevicesTab)
            {
                DevicesTabContent.Visibility = Visibility.Visible;
                StaffTabContent.Visibility = Visibility.Collapsed;
                
                DevicesTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 88, 133));
                StaffTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));
                
                ((TextBlock)DevicesTabButton.Child).Foreground = System.Windows.Media.Brushes.White;
                ((TextBlock)StaffTabButton.Child).Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
            }
            else
            {
                DevicesTabContent.Visibility = Visibility.Collapsed;
                StaffTabContent.Visibility = Visibility.Visible;
                
                DevicesTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));
                StaffTabButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 88, 133));
                
                ((TextBlock)DevicesTabButton.Child).Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
                ((TextBlock)StaffTabButton.Child).Foreground = System.Windows.Media.Brushes.White;
            }
        }
        
        // 方法用于停止更新
        public void StopUpdates()
        {
            // Stopping leaves the current values and rows in place. A later Loaded event starts
            // the timer again regardless of an earlier StopUpdates call.
            dataUpdateTimer.Stop();
        }
        
        // 方法用于重新启动更新
        public void StartUpdates()
        {
            // Data keeps changing only while the timer runs. This resumes ticks without reloading
            // the sample rows.
            dataUpdateTimer.Start();
        }
    }

    // 设备数据模型
    public class DeviceItem
    {
        /// <summary>
        /// A plain data holder with auto-properties and no change notification, so list views see
        /// edits only after an Items.Refresh.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// In this control always "Online" or "Offline", and set together with StatusColor.
        /// </summary>
        public string Status { get; set; }
        public Brush StatusColor { get; set; }
        /// <summary>
        /// Collapsed on the final row so the list has no trailing separator.
        /// </summary>
        public Visibility SeparatorVisibility { get; set; }
    }

    // 员工数据模型
    public class StaffItem
    {
        public string Name { get; set; }
        public string Department { get; set; }
        public string Status { get; set; }
        public Brush StatusColor { get; set; }
        /// <summary>
        /// Holds the first letter of Name in the sample data.
        /// </summary>
        public string Initial { get; set; }
        public Brush AvatarColor { get; set; }
        public Visibility SeparatorVisibility { get; set; }
    }
}
