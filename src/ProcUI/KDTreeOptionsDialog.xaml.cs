/*
 * Collects and checks point-matching settings in a modal window and exposes them as read-only
 * properties. The properties change only when OK passes ValidateInput, which then sets
 * DialogResult to true, so the caller should read them only after that result. The two
 * radio-button handlers keep the factor label and box enabled only while the adaptive option is
 * checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcUI;

/// <summary>
/// KD树优化配置对话框
/// 用于配置点匹配算法的参数，提高配对精度和可靠性
/// </summary>
public partial class KDTreeOptionsDialog : Window
{
    /// <summary>
    /// 距离阈值参数
    /// 用于判断前后行驶位置点是否为对应点的最大距离阈值(单位:m)
    /// </summary>
    public double DistanceThreshold { get; private set; }
        
    /// <summary>
    /// 横向重叠率参数
    /// 用于判断两车轨迹横向覆盖重叠比例的阈值，范围0.0-1.0
    /// </summary>
    public double OverlapRatio { get; private set; }
        
    /// <summary>
    /// 最大相关点数量参数
    /// 每个查询点最多考虑的候选匹配点数量，平衡精度和性能
    /// </summary>
    public int MaxPointsToConsider { get; private set; }
        
    /// <summary>
    /// 是否启用自适应搜索半径
    /// 开启后将根据点密度动态调整搜索范围，提高稀疏区域的匹配成功率
    /// </summary>
    public bool UseAdaptiveRadius { get; private set; }
        
    /// <summary>
    /// 自适应搜索半径因子
    /// 控制搜索半径相对于点间平均距离的倍数，值越大搜索范围越广
    /// </summary>
    public double AdaptiveRadiusFactor { get; private set; }

    /// <summary>
    /// 根据自适应半径单选按钮的选中状态启用或禁用相关控件
    /// </summary>
    private void UpdateAdaptiveRadiusControls()
    {
        // IsChecked is nullable, and an undetermined state counts as unchecked and disables the
        // factor controls.
        bool isChecked = AdaptiveRadiusRadioButton.IsChecked.GetValueOrDefault();
        AdaptiveRadiusFactorLabel.IsEnabled = isChecked;
        AdaptiveRadiusFactorTextBox.IsEnabled = isChecked;
    }

    /// <summary>
    /// 恢复默认按钮点击事件处理函数
    /// 将所有参数设置恢复为默认值
    /// </summary>
    /// <param name="sender">事件源（恢复默认按钮）</param>
    /// <param name="e">路由事件参数</param>
    private void DefaultButton_Click(object sender, RoutedEventArgs e)
    {
        // 恢复默认值
        DistanceThresholdTextBox.Text = "0.05"; // 单位m
        // These lines only refill the boxes; the properties stay as they were until OK is pressed.
        OverlapRatioTextBox.Text = "0.8";
        MaxPointsTextBox.Text = "15";
        FixedRadiusRadioButton.IsChecked = true;
        AdaptiveRadiusFactorTextBox.Text = "5.0";
    }

    /// <summary>
    /// 确定按钮点击事件处理函数
    /// 保存用户设置的参数并关闭对话框
    /// </summary>
    /// <param name="sender">事件源（确定按钮）</param>
    /// <param name="e">路由事件参数</param>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // On failure ValidateInput has already shown a message and focused the bad box, so the
        // dialog stays open for correction.
        if (!ValidateInput())
            return;
            
        // 保存设置
        DistanceThreshold = double.Parse(DistanceThresholdTextBox.Text);
        OverlapRatio = double.Parse(OverlapRatioTextBox.Text);
        MaxPointsToConsider = int.Parse(MaxPointsTextBox.Text);
        UseAdaptiveRadius = AdaptiveRadiusRadioButton.IsChecked.GetValueOrDefault();
        // The factor is validated only when adaptive radius is chosen, so with fixed radius it may
        // not parse, and then the property keeps its earlier value, 0 on a fresh dialog.
        if (double.TryParse(AdaptiveRadiusFactorTextBox.Text, out double adaptiveRadiusFactor))
            AdaptiveRadiusFactor = adaptiveRadiusFactor;
        
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
        
    /// <summary>
    /// 验证用户输入的参数是否有效
    /// 包括数值范围校验、必填项检查等
    /// </summary>
    /// <returns>如果所有参数有效则返回true，否则返回false并显示错误提示</returns>
    private bool ValidateInput()
    {
        // 验证距离阈值
        if (!double.TryParse(DistanceThresholdTextBox.Text, out double distanceThreshold) || distanceThreshold <= 0)
        {
            // Checks run in box order and stop at the first failure, so only one message shows at
            // a time; zero is rejected, so 0 fails and 0.05 passes.
            MessageBox.Show("请输入有效的距离阈值（正数）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
            DistanceThresholdTextBox.Focus();
            return false;
        }
            
        // 验证横向重叠率
        if (!double.TryParse(OverlapRatioTextBox.Text, out double overlapRatio) || overlapRatio < 0 || overlapRatio > 1)
        {
            // Both ends are allowed: 0 and 1 pass, and 1.2 fails.
            MessageBox.Show("请输入有效的横向重叠率（0-1之间）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
            OverlapRatioTextBox.Focus();
            return false;
        }
            
        // 验证最大相关点数量
        if (!int.TryParse(MaxPointsTextBox.Text, out int maxPoints) || maxPoints <= 0)
        {
            // Decimal text such as 15.5 fails int.TryParse and is rejected.
            MessageBox.Show("请输入有效的最大相关点数量（正整数）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
            MaxPointsTextBox.Focus();
            return false;
        }
            
        // 验证自适应半径因子（如果启用自适应半径）
        if (AdaptiveRadiusRadioButton.IsChecked.GetValueOrDefault())
        {
            if (!double.TryParse(AdaptiveRadiusFactorTextBox.Text, out double factor) || factor <= 0)
            {
                MessageBox.Show("请输入有效的自适应半径因子（正数）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                AdaptiveRadiusFactorTextBox.Focus();
                return false;
            }
        }
            
        return true;
    }

    private void AdaptiveRadiusRadioButton_Checked(object sender, RoutedEventArgs e) => UpdateAdaptiveRadiusControls();

    private void AdaptiveRadiusRadioButton_Unchecked(object sender, RoutedEventArgs e) => UpdateAdaptiveRadiusControls();
}
