// One undo/redo step: the image bytes before it at Addr (Truoc), the map it belongs to, or a
// definition step (D).
global using UndoItem = (uint Addr, byte[] Truoc, SolbeVel.Map.OlsMap Map, SolbeVel.Map.BuocDinhNghia D);
