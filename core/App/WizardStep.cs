namespace Nwsc.Core.App;

/// <summary>ウィザードの段階。数値の順がステップ表示の並び（MainWindow は i &lt; (int)step を済みとする）。</summary>
public enum WizardStep { Welcome, Target, Select, Run, Result, Guide, Save }
