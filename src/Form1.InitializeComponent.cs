namespace PelvaNix { public partial class Form1 { private void InitializeComponent() { } } }
