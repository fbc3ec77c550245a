stubs\plot3.pdf
2
stubs\home\MSteel_Temp\1.pdf
总平面图
stubs\home\MSteel_Temp\2.pdf
A-02 立面图
