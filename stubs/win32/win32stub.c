/* placeholder */
int GetAsyncKeyState(int vk) { return 0; }
